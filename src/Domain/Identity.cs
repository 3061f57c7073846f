/*
 * Identity entities: AppUser extends ASP.NET Core Identity's IdentityUser, whose string Id is the
 * AppUserId held by refresh tokens, photos, personal records, notifications and other tables.
 * RefreshToken works out expiry and activity from its own dates, and RPTPerms together with
 * RPTPermsRoles assign named permissions to roles.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.AspNetCore.Identity;

namespace Domain
{
    public class AppUser : IdentityUser
    {
        public string DisplayName { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>The entity (SGTEntidad) the user answers for, kept by Roles.ToAssing.</summary>
        public string Entidad { get; set; }
        public ICollection<Foto> Fotos { get; set; } = new List<Foto>();
        /// <summary>
        /// Both collections start empty, so entries can be added to a new user directly.
        /// </summary>
        public ICollection<RefreshToken> RefreshTokens { get; set; } = new List<RefreshToken>();
    }

    public class RefreshToken
    {
        public int Id { get; set; }
        public string Token { get; set; }
        public DateTime Expires { get; set; }
        public DateTime? Revoked { get; set; }
        /// <summary>
        /// Computed on every read from the current UTC time, so it has no column; at exactly
        /// Expires the token already counts as expired because the test is &gt;=.
        /// </summary>
        [NotMapped]
        public bool IsExpired => DateTime.UtcNow >= Expires;
        /// <summary>
        /// Active means neither revoked nor expired; setting Revoked to any time deactivates the
        /// token at once.
        /// </summary>
        [NotMapped]
        public bool IsActive => Revoked == null && !IsExpired;
        /// <summary>
        /// Required makes AppUserId a non-null column, so every token belongs to a user.
        /// </summary>
        [Required]
        public string AppUserId { get; set; }
        public AppUser AppUser { get; set; }
    }

    public class Foto
    {
        public Guid Id { get; set; }
        public string Url { get; set; }
        public bool IsMain { get; set; }
        [Required]
        public string AppUserId { get; set; }
    }

    /// <summary>A user's personal record.</summary>
    public class SGPersona
    {
        public Guid Id { get; set; }
        /// <summary>
        /// AppUserId links the record to a user by value, with no navigation.
        /// </summary>
        public string AppUserId { get; set; }
        public string DPI { get; set; }
        public string Nombres { get; set; }
        public string Apellidos { get; set; }
        public string Nombre { get; set; }
        public string ApellidoPaterno { get; set; }
        public string ApellidoMaterno { get; set; }
        public DateTime FechaNacimiento { get; set; }
        public int IdSexo { get; set; }
        public string RFC { get; set; }
        public string CURP { get; set; }
        public int IdEstadoCivil { get; set; }
        public int IdEscolaridad { get; set; }
        public int IdGradoEscolaridad { get; set; }
        public string HistoriaAcademica { get; set; }
        public string OrigenFormacion { get; set; }
        public int IdPais { get; set; }
        public int IdEntidadFederativa { get; set; }
        public bool FichaCompleta { get; set; }
        public string CP { get; set; }
        public int CATDelegacionId { get; set; }
        public DateTime Created { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? LastModified { get; set; }
        public string LastModifiedBy { get; set; }
    }

    public class RPTPerms
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
    }

    public class RPTPermsRoles
    {
        public int Id { get; set; }
        /// <summary>
        /// RoleId is an Identity role's string id; Activo is a stored flag on the role and
        /// permission pair.
        /// </summary>
        public string RoleId { get; set; }
        public int RPTPermsId { get; set; }
        public RPTPerms RPTPerms { get; set; }
        public bool Activo { get; set; }
    }

    public class UVNotificacion
    {
        public int Id { get; set; }
        public string AppUserId { get; set; }
        public string Mensaje { get; set; }
        public DateTime Fecha { get; set; }
        /// <summary>
        /// Leido defaults to false for a new notification.
        /// </summary>
        public bool Leido { get; set; }
    }
}
