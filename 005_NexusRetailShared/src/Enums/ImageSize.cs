/*
 * Image size tiers numbered from 1, so default(ImageSize), which is 0, matches no named member.
 * Each tier carries a lowercase Description and six ImageDimensions numbers, both readable through
 * reflection.
 */
using System.ComponentModel;
using Nexus.Shared.Attributes;

namespace Nexus.Retail.Shared.Enums;

public enum ImageSize
{
    [Description("small"), ImageDimensions(128, 128, 0, 0, 128, 128)]
    Small = 1,

    [Description("medium"), ImageDimensions(600, 320, 204, 204, 320, 320)]
    Medium = 2,

    [Description("large"), ImageDimensions(1080, 640, 320, 320, 640, 640)]
    Large = 3,

    [Description("extralarge"), ImageDimensions(1600, 900, 430, 430, 900, 900)]
    ExtraLarge = 4
}
