namespace Brasatro.Imaging.Loading;

/// <summary>
/// Decode settings for CoreImage's CIRAWFilter: the per-image looks, the
/// Camera Transform table and the OS build they apply to.
/// </summary>
public sealed record CoreImageDecode(
    string Name,
    CoreImageLooks Looks,
    string CameraTransforms,
    string OsBuild
) : DecodeSettings(Name);
