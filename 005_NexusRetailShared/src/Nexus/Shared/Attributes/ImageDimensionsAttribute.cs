namespace Nexus.Shared.Attributes;

/// <summary>
/// Pixel sizes of one ImageSize: the main image, its thumbnail and its option image.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class ImageDimensionsAttribute : Attribute
{
    public ImageDimensionsAttribute(int width, int height, int thumbnailWidth, int thumbnailHeight, int optionWidth, int optionHeight)
    {
        Width = width;
        Height = height;
        ThumbnailWidth = thumbnailWidth;
        ThumbnailHeight = thumbnailHeight;
        OptionWidth = optionWidth;
        OptionHeight = optionHeight;
    }

    public int Width { get; }
    public int Height { get; }
    public int? ThumbnailWidth { get; }
    public int? ThumbnailHeight { get; }
    public int? OptionWidth { get; }
    public int? OptionHeight { get; }
}
