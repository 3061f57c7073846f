namespace Application.DTOs
{
    /// <summary>Body of a module's edit; the route gives its Id.</summary>
    public class CATModulosDto
    {
        public string Nombre { get; set; }
    }
}
