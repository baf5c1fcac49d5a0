namespace Brasatro.Imaging.Loading;

/// <summary>
/// A camera's 3x3 color matrix with one offset per channel, applied to linear RGB.
/// </summary>
public sealed class CameraTransform
{
    private readonly float[] _matrix;

    private readonly float[] _offset;

    /// <param name="matrix">
    /// Row-major 3x3.
    /// </param>
    /// <param name="offset">
    /// Length 3.
    /// </param>
    public CameraTransform(float[] matrix, float[] offset)
    {
        if (matrix.Length != 9 || offset.Length != 3) throw new ArgumentException("a Camera Transform is a 3x3 matrix and 3 offsets");

        // Copied, so later changes to the caller's arrays don't alter the transform.
        _matrix = matrix.ToArray();
        _offset = offset.ToArray();
    }

    /// <summary>
    /// Row i gives output channel i, for example R = m0·r + m1·g + m2·b + o0. An identity matrix
    /// with zero offsets returns the input unchanged.
    /// </summary>
    public (float R, float G, float B) Apply(float r, float g, float b) => (
        _matrix[0] * r + _matrix[1] * g + _matrix[2] * b + _offset[0],
        _matrix[3] * r + _matrix[4] * g + _matrix[5] * b + _offset[1],
        _matrix[6] * r + _matrix[7] * g + _matrix[8] * b + _offset[2]
    );
}
