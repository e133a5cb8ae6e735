/*
 * Holds a width and height pair used for chat image dimensions.
 */
namespace Taltenor.Core.CallKitCore
{
    public sealed record ChatImageSize(int Width, int Height)
    {
    }
}
