/*
 * Entity Framework Core context over the ASP.NET Core Identity schema for AppUser, so besides the
 * sets below it also carries Identity's users, roles and user-role tables. Each DbSet exposes one
 * entity type as a table. The host registers the context on SQLite, and the tests seed and check
 * data through it. The schema is built from this model when the database is first created.
 */
using Domain;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace Persistence
{
    public class DataContext : IdentityDbContext<AppUser>
    {
        /// <summary>
        /// The provider and connection string arrive in the options from the host's AddDbContext
        /// registration.
        /// </summary>
        public DataContext(DbContextOptions options) : base(options)
        {
        }

        /// <summary>
        /// Queries the same AppUser table as the inherited Users set.
        /// </summary>
        public DbSet<AppUser> User { get; set; }
        public DbSet<RefreshToken> RefreshTokens { get; set; }
        public DbSet<Foto> Fotos { get; set; }
        public DbSet<SGPersona> SGPersona { get; set; }
        public DbSet<RPTPerms> RPTPerms { get; set; }
        /// <summary>
        /// Links Identity roles to RPTPerms with an Activo flag; the login test expects an inactive
        /// link not to grant its permission to an ordinary role.
        /// </summary>
        public DbSet<RPTPermsRoles> RPTPermsRoles { get; set; }
        public DbSet<UVNotificacion> UVNotificacion { get; set; }

        /// <summary>
        /// Each SGT set here is served by routes that the catalogue tests exercise.
        /// </summary>
        public DbSet<SGTAcademica> SGTAcademica { get; set; }
        public DbSet<SGTComunidad> SGTComunidad { get; set; }
        public DbSet<SGTDepartamento> SGTDepartamento { get; set; }
        public DbSet<SGTEntidad> SGTEntidad { get; set; }
        public DbSet<SGTEstCivil> SGTEstCivil { get; set; }
        public DbSet<SGTIdentidad> SGTIdentidad { get; set; }
        public DbSet<SGTMunicipio> SGTMunicipio { get; set; }
        public DbSet<SGTNacionalidad> SGTNacionalidad { get; set; }
        public DbSet<SGTRenglon> SGTRenglon { get; set; }
        public DbSet<SGTDependencia> SGTDependencia { get; set; }
        public DbSet<CATDelegaciones> CATDelegaciones { get; set; }
        public DbSet<CATModulos> CATModulos { get; set; }
        public DbSet<CATAreasFormacion> CATAreasFormacion { get; set; }

        /// <summary>
        /// Courses, editions and inscriptions are linked through navigation properties, so one save
        /// of a new inscription can insert its edition and course as well.
        /// </summary>
        public DbSet<CATCursos> CATCursos { get; set; }
        public DbSet<CATEdiciones> CATEdiciones { get; set; }
        public DbSet<CATFechaProceso> CATFechaProceso { get; set; }
        public DbSet<CATCatedraticos> CATCatedraticos { get; set; }
        public DbSet<CATPrerequisitos> CATPrerequisitos { get; set; }
        public DbSet<CATInscripciones> CATInscripciones { get; set; }
        public DbSet<CATConvenios> CATConvenios { get; set; }
        public DbSet<CATCotizaciones> CATCotizaciones { get; set; }
        public DbSet<CATCotizacionesDetalle> CATCotizacionesDetalle { get; set; }
        public DbSet<CATCertificacionSolicitudes> CATCertificacionSolicitudes { get; set; }
        public DbSet<Diplomas_back> Diplomas_back { get; set; }
        public DbSet<CATDocumentos> CATDocumentos { get; set; }

        /// <summary>
        /// Current accounts keep a running balance in SaldoActual per client and account, and
        /// charges and payments are recorded as CCTMovimiento rows.
        /// </summary>
        public DbSet<CCTCuenta> CCTCuenta { get; set; }
        public DbSet<CCTMovimiento> CCTMovimiento { get; set; }
        public DbSet<CCTRecibo> CCTRecibo { get; set; }
        public DbSet<CCTVoucher> CCTVoucher { get; set; }
        public DbSet<CCTTiposDeCuenta> CCTTiposDeCuenta { get; set; }
        public DbSet<CCTTiposDeDocumento> CCTTiposDeDocumento { get; set; }
        public DbSet<CCTTiposDeTransaccion> CCTTiposDeTransaccion { get; set; }
        public DbSet<CCTTiposTransXTipoCta> CCTTiposTransXTipoCta { get; set; }
        public DbSet<CCTOperacionAutomatica> CCTOperacionAutomatica { get; set; }
        public DbSet<CCTPlanCuotas> CCTPlanCuotas { get; set; }
        public DbSet<CCTExoneraciones> CCTExoneraciones { get; set; }
        public DbSet<CCTExoneracionesTransXCursos> CCTExoneracionesTransXCursos { get; set; }
        public DbSet<RIBTGalronex> RIBTGalronex { get; set; }

        public DbSet<Activity> Activities { get; set; }
        public DbSet<ActivityAttendee> ActivityAttendees { get; set; }
        public DbSet<StorageRecord> StorageRecords { get; set; }
    }
}
