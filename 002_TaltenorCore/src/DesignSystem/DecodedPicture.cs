/*
 * Carries a decoded image: its width and height in pixels and its BGRA bytes.
 */
namespace Taltenor.Core.DesignSystem;
public sealed record DecodedPicture(int Width, int Height, byte[] Bgra);
