/*
 * Contract for packing short depth samples into bytes and unpacking them back.
 */
namespace DorvaRa
{
    public interface IDepthCompression
    {
        int EncodeRVL(ref short[] input, ref byte[] output, int numPixels);
        void DecodeRVL(ref byte[] input, ref short[] output, int numPixels);
    }
}
