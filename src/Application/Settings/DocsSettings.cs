/*
 * Settings class with a single string, DirPath, naming a directory.
 */
namespace Application.Settings
{
    public class DocsSettings
    {
        public string DirPath { get; set; }
    }
}
