/*
 * Names the two directions a BinaryIO instance is opened in.
 */
namespace Syrezo.BinaryIO
{
    public enum BinaryMode
    {
        Read,
        Write
    }
}
