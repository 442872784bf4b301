/*
 * Gives the image file formats as a fixed set of instances that convert to and from their names,
 * so a settings string such as "Png" maps to a file extension and a System.Drawing ImageFormat.
 * Each instance registers itself under its lowercase name when it is constructed.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;

namespace TubeBase
{
    // Replacement for Enum (as TubeWpfControls.RollMap.RollDirection): stored as string in the system settings.
    public sealed class ImageFileFormat
    {
        /// <summary>
        /// Declared before the instances, so static initialisation creates it before the
        /// constructors add to it.
        /// </summary>
        private static readonly Dictionary<string, ImageFileFormat> instanceName = new Dictionary<string, ImageFileFormat>();

        private readonly string name;
        public string Extension { get; private set; }
        public ImageFormat Format { get; private set; }

        public static readonly ImageFileFormat Bmp = new ImageFileFormat("Bmp", ".bmp", ImageFormat.Bmp);
        public static readonly ImageFileFormat Png = new ImageFileFormat("Png", ".png", ImageFormat.Png);
        public static readonly ImageFileFormat Jpeg = new ImageFileFormat("Jpeg", ".jpg", ImageFormat.Jpeg);
        public static readonly ImageFileFormat Tiff = new ImageFileFormat("Tiff", ".tif", ImageFormat.Tiff);
        public static readonly ImageFileFormat Default = Bmp;

        private ImageFileFormat(string name, string extension, ImageFormat format)
        {
            this.name = name;
            Extension = extension;
            Format = format;
            instanceName[name.ToLowerInvariant()] = this;
        }

        public override string ToString()
        {
            return name;
        }

        public static explicit operator string(ImageFileFormat format)
        {
            return format.name;
        }

        // Empty uses the default; an unknown name throws
        public static explicit operator ImageFileFormat(string str)
        {
            if (string.IsNullOrWhiteSpace(str)) return Default;
            ImageFileFormat format;
            // The lookup ignores case, surrounding blanks and leading dots: " .PNG" finds Png, but
            // ".jpg" becomes "jpg", which is not a key ("jpeg" is), so it throws.
            if (instanceName.TryGetValue(str.Trim().TrimStart('.').ToLowerInvariant(), out format)) return format;
            throw new InvalidCastException(str);
        }
    }
}
