/*
 * Maps ImageSize members to pixel sizes read from the ImageDimensionsAttribute on each member, and
 * turns one image URL into responsive variants. The three Build*SrcSets methods differ only in
 * which width they pick per size. BuildSrcSetsInternal builds a width-to-URL map by inserting each
 * size's folder into the path, then assigns the sorted widths to screen-size slots. Both out
 * values are null for a blank URL, and slots stays null when no size has a non-zero width.
 */
using System.Reflection;
using Nexus.Retail.Shared.Enums;
using Nexus.Shared.Extensions;

namespace Nexus.Retail.Shared.Extensions
{
    public static class ImageSizeExtensions
    {
        public static (int Width, int Height) GetDimensions(this ImageSize size)
        {
            // Reflection finds the enum field by name, so a value with no named member, such as a
            // cast integer, gets no field and falls back to (0, 0).
            var field = size.GetType().GetField(size.ToString());
            if (field == null)
                return (0, 0);

            var attr = field.GetCustomAttribute<Nexus.Shared.Attributes.ImageDimensionsAttribute>();
            if (attr == null)
                return (0, 0);

            return (attr.Width, attr.Height);
        }

        /// <summary>
        /// Null rather than zero marks a missing thumbnail size; BuildVariants treats null as zero
        /// and skips that size.
        /// </summary>
        public static (int? ThumbWidth, int? ThumbHeight) GetThumbnailDimensions(this ImageSize size)
        {
            var field = size.GetType().GetField(size.ToString());
            if (field == null)
                return (null, null);

            var attr = field.GetCustomAttribute<Nexus.Shared.Attributes.ImageDimensionsAttribute>();
            if (attr == null)
                return (null, null);

            return (attr.ThumbnailWidth, attr.ThumbnailHeight);
        }

        public static (int Width, int Height) GetOptionDimensions(this ImageSize size)
        {
            var field = size.GetType().GetField(size.ToString());
            if (field == null)
                return (0, 0);

            var attr = field.GetCustomAttribute<Nexus.Shared.Attributes.ImageDimensionsAttribute>();
            if (attr == null)
                return (0, 0);

            // Option sizes fall back to the main size one axis at a time, so an attribute with
            // only OptionWidth set keeps its main Height.
            var width = attr.OptionWidth ?? attr.Width;
            var height = attr.OptionHeight ?? attr.Height;
            return (width, height);
        }

        public static void BuildProductSrcSets(this string? imageUrl,
            out Dictionary<int,string>? variants,
            out Dictionary<Nexus.Shared.Enums.ScreenSize,int>? slots)
        {
            BuildSrcSetsInternal(imageUrl, sizeEnum => sizeEnum.GetDimensions().Width, out variants, out slots);
        }

        public static void BuildProductThumbnailSrcSets(this string? imageUrl,
            out Dictionary<int,string>? variants,
            out Dictionary<Nexus.Shared.Enums.ScreenSize,int>? slots)
        {
            BuildSrcSetsInternal(imageUrl, sizeEnum => sizeEnum.GetThumbnailDimensions().ThumbWidth, out variants, out slots);
        }

        public static void BuildOptionSrcSets(this string? imageUrl,
            out Dictionary<int,string>? variants,
            out Dictionary<Nexus.Shared.Enums.ScreenSize,int>? slots)
        {
            BuildSrcSetsInternal(imageUrl, sizeEnum => sizeEnum.GetOptionDimensions().Width, out variants, out slots);
        }

        private static void BuildSrcSetsInternal(string? imageUrl,
            Func<ImageSize,int?> widthSelector,
            out Dictionary<int,string>? variants,
            out Dictionary<Nexus.Shared.Enums.ScreenSize,int>? slots)
        {
            variants = null;
            slots = null;
            if (string.IsNullOrWhiteSpace(imageUrl)) return;
            variants = BuildVariants(imageUrl, widthSelector);
            if (variants.Count == 0) return;
            slots = BuildSlots(variants.Keys.OrderBy(w => w).ToArray());
        }

        private static Dictionary<int,string> BuildVariants(string imageUrl, Func<ImageSize,int?> widthSelector)
        {
            var dict = new Dictionary<int,string>();
            foreach (var sizeEnum in Enum.GetValues<ImageSize>())
            {
                // Sizes whose selected width is null or zero are left out. When two sizes share a
                // width, the one later in Enum.GetValues order replaces the earlier URL.
                var w = widthSelector(sizeEnum).GetValueOrDefault();
                if (w == 0) continue;
                var folder = sizeEnum.ToDescriptionString();
                // A URL without the /optimized_images/ segment comes back unchanged, so every
                // variant then points at the same original file.
                var candidate = imageUrl.Replace("/optimized_images/",
                    $"/optimized_images/{folder}/", StringComparison.OrdinalIgnoreCase);
                dict[w] = candidate;
            }
            return dict;
        }

        private static Dictionary<Nexus.Shared.Enums.ScreenSize,int> BuildSlots(int[] ordered)
        {
            var result = new Dictionary<Nexus.Shared.Enums.ScreenSize,int>();
            void Add(Nexus.Shared.Enums.ScreenSize size, int index) { if (ordered.Length > index) result[size] = ordered[index]; }
            if (ordered.Length == 0) return result;
            // Slots take the ascending widths by position. For example, [320, 640, 1024, 1920]
            // gives Mobile 320, Tablet 640, Desktop 1024, DesktopMax 1024 and Print 1920, while
            // [400] gives only Mobile, DesktopMax and Print, all 400.
            Add(Nexus.Shared.Enums.ScreenSize.Mobile, 0);
            Add(Nexus.Shared.Enums.ScreenSize.Tablet, 1);
            Add(Nexus.Shared.Enums.ScreenSize.Desktop, 2);
            // Both branches pick index min(2, count - 1): the third width when at least three
            // exist, otherwise the widest.
            result[Nexus.Shared.Enums.ScreenSize.DesktopMax] = ordered.Length >= 4 ? ordered[2] : ordered[Math.Min(2, ordered.Length - 1)];
            result[Nexus.Shared.Enums.ScreenSize.Print] = ordered[^1];
            return result;
        }
    }
}
