/*
 * Contract for fetching a scan's project code and unpacking it into the given project folder path.
 */
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Infrastructure.CodeDownloader
{
    public interface IProjectCodeDownloader
    {
        Task DownloadAndExtractCode(IScanArguments scanArguments, string projectFolderPath);
    }
}
