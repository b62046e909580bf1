/*
 * Contract for images of users, products, product categories and options. It covers existence
 * checks, processing from raw bytes, resizing, deletion and a per-device check for updated images.
 */
namespace Nexus.Retail.Shared.Interfaces;

public interface IImageService
{
    bool UserFileExists(string userId);
    bool CategoryFileExists(decimal categoryId);
    Task ConvertUserProfileImageAsync(string imageUrl, string userId);
    /// <summary>
    /// Takes an int product id, while every other product member here takes a decimal.
    /// </summary>
    Task ResizeImagesForProductAsync(int productId);
    Task ProcessImageForOptionAsync(decimal optionId, byte[] imageBytes);
    Task DeleteImagesForOptionAsync(decimal optionId);
    Task ProcessImageForProductCategoryAsync(decimal productId, byte[] imageBytes);
    Task ProcessImageForProductAsync(decimal productId, byte[] imageBytes);
    Task DeleteImagesForProductAsync(decimal productId);
    Task DeleteImagesForProductCategoryAsync(decimal categoryId);
    Task<bool> HasImageUpdatedAsync(string deviceId);
}
