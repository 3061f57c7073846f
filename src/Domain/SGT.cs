/*
 * Catalog entities: lookup tables made of a string key and a description, institutions,
 * dependencies with a DTO of the same shape, delegations, modules and training areas.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Domain
{
    public class SGTAcademica
    {
        /// <summary>
        /// Key is needed on each of these catalogs because names such as IdAcademica fit neither EF
        /// Core key convention; the keys are strings, so the application supplies them.
        /// </summary>
        [Key]
        public string IdAcademica { get; set; }
        public string Descripcion { get; set; }
    }

    public class SGTComunidad
    {
        [Key]
        public string IdComunidad { get; set; }
        public string Descripcion { get; set; }
    }

    public class SGTDepartamento
    {
        [Key]
        public string IdDeparta { get; set; }
        public string Descripcion { get; set; }
    }

    /// <summary>An institution that signs agreements.</summary>
    public class SGTEntidad
    {
        [Key]
        public string IdEntidad { get; set; }
        /// <summary>
        /// CATConvenios.IdEntidad refers to IdEntidad through its ForeignKey attribute.
        /// </summary>
        public string Entidad { get; set; }
    }

    public class SGTEstCivil
    {
        [Key]
        public string IdEstCivil { get; set; }
        public string Descripcion { get; set; }
    }

    public class SGTIdentidad
    {
        [Key]
        public string IdIdentidad { get; set; }
        public string Descripcion { get; set; }
    }

    public class SGTMunicipio
    {
        [Key]
        public string IdMuni { get; set; }
        public string Descripcion { get; set; }
    }

    public class SGTNacionalidad
    {
        [Key]
        public string IdNacion { get; set; }
        public string Descripcion { get; set; }
    }

    public class SGTRenglon
    {
        [Key]
        public string IdRenglon { get; set; }
        public string Descripcion { get; set; }
    }

    public class SGTDependencia
    {
        /// <summary>
        /// Id is the key by convention.
        /// </summary>
        public int Id { get; set; }
        public string Nombre { get; set; }
    }

    /// <summary>Body of SGTDependencias create and update.</summary>
    public class SGTDependenciaDTO
    {
        /// <summary>
        /// Has the same members as SGTDependencia, so a request body maps onto the entity field by
        /// field.
        /// </summary>
        public int Id { get; set; }
        public string Nombre { get; set; }
    }

    public class CATDelegaciones
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
    }

    public class CATModulos
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
    }

    /// <summary>Training area; deleting only clears Activo.</summary>
    public class CATAreasFormacion
    {
        public int Id { get; set; }
        public string Codigo { get; set; }
        public string Nombre { get; set; }
        /// <summary>
        /// The initializer makes a new area active unless a value is set.
        /// </summary>
        public bool Activo { get; set; } = true;
        /// <summary>
        /// This class does not set CreatedAt or UpdatedAt.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
