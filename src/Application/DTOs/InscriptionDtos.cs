/*
 * Request bodies for inscriptions: a course inscription with the user, request text, institutional
 * code and detection source; an approval carrying an inscription id and an integer state; and an
 * institutional-code update.
 */
namespace Application.DTOs
{
    public class InscriptionsDto
    {
        public int CodigoCursoId { get; set; }
        public string AppUserId { get; set; }
        public string Solicitud { get; set; }
        public string CodigoInstitucional { get; set; }
        public string MedioDeteccion { get; set; }
    }

    public class ApproveDto
    {
        public int InscriptionId { get; set; }
        public int Estado { get; set; }
    }

    public class UpdateInstitutionalCodeDto
    {
        public int InscriptionId { get; set; }
        public string InstitutionalCode { get; set; }
        public string Institution { get; set; }
    }
}
