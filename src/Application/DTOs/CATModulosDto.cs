/*
 * Carries a module's name, its only field.
 */
namespace Application.DTOs
{
    public class CATModulosDto
    {
        public string Nombre { get; set; }
    }
}
