/*
 * Holds a project's directory path, name and repository identifier.
 */
namespace QopsModule.Helpers
{
    public class QopsProject
    {
        public string DirectoryPath { get; set; }
        public string Name { get; set; }
        public string RepositoryId { get; set; }
    }
}
