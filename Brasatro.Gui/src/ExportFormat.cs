namespace Brasatro.Gui;

/// <summary>The file format exports are written in.</summary>
public enum ExportFormat
{
    /// <summary>TIFF, 16 bits unless chosen otherwise: the archival default.</summary>
    Tiff = 0,
    Jpeg,
}
