/*
 * Read-only holder of a project folder path, the Cartfile text chosen for it, and whether that
 * text counts as private; the hierarchy builder reads and creates it.
 */
namespace Peldera.SourceResolver.Carthage.Services
{
    public sealed class CarthageProjectFilesContent
    {
        public string ProjectPath { get; }
        public string CartfileContent { get; }
        public bool IsPrivate { get; }

        public CarthageProjectFilesContent(
            string projectPath,
            string cartfileContent,
            bool isPrivate)
        {
            ProjectPath = projectPath;
            CartfileContent = cartfileContent;
            IsPrivate = isPrivate;
        }
    }
}
