namespace Brasatro.Imaging;

public sealed partial class DensityCache
{
    public readonly partial record struct Key
    {
        /// <summary>A proxy entry: the key carries a proxy size.</summary>
        public bool IsProxy => ProxySize is not null;
    }
}
