/*
 * Uses the scan id as the tar name, or a new GUID when it is empty.
 */
namespace ImageResolver.BusinessLogic.BuiltImagesResolver.LayerSettings;

public class LayerSettings : ILayersSettings
{
    public string GetLayersTarFileName(string scanId)
    {
        return string.IsNullOrEmpty(scanId) ? Guid.NewGuid().ToString() : scanId;
    }
}
