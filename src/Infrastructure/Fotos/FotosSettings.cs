/*
 * Settings class holding a single string path named fisicalPath.
 */
namespace Infrastructure.Fotos
{
    public class FotosSettings
    {
        public string fisicalPath { get; set; }
    }
}
