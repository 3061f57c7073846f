/*
 * Request and response shapes for account operations: login and registration bodies, the signed-in
 * user returned with its token, refresh token and permission names, and the filter set for a paged
 * user search.
 */
using System.Collections.Generic;

namespace Application.DTOs
{
    public class LoginDto
    {
        public string Email { get; set; }
        public string Password { get; set; }
    }

    public class RegisterDto
    {
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
    }

    public class UserDto
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string Image { get; set; }
        public string Token { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public List<string> Permissions { get; set; }
        public string RefreshToken { get; set; }
    }

    public class UserSearchDTO
    {
        /// <summary>
        /// Page starts at 1 and Records at 12 when the search body omits them.
        /// </summary>
        public int Page { get; set; } = 1;
        public int Records { get; set; } = 12;
        public string Nombre { get; set; }
        public string ApellidoPaterno { get; set; }
        public string ApellidoMaterno { get; set; }
        public string FechaNacimiento { get; set; }
        /// <summary>
        /// Numeric filters such as IdSexo and IdPais are plain ints, so an omitted one arrives as
        /// 0, while FichaCompleta is nullable and can stay unset.
        /// </summary>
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
        public bool? FichaCompleta { get; set; }
        public string CP { get; set; }
        public string Created { get; set; }
        public string CreatedBy { get; set; }
        public string LastModified { get; set; }
        public string LastModifiedBy { get; set; }
    }
}
