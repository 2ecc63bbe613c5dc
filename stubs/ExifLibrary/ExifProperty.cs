// Stand-in for the EXIF library the module uses (no registry serves one that writes EXIF): the
// tags, properties and property collection of an image. Only ImageDescription is known.
using System;
using System.Collections;
using System.Collections.Generic;

namespace ExifLibrary
{
    /// <summary>
    /// EXIF tags, valued by their tag number in IFD0.
    /// </summary>
    public enum ExifTag
    {
        /// <summary>
        /// ImageDescription (0x010E, ASCII).
        /// </summary>
        ImageDescription = 0x010E,
    }

    /// <summary>
    /// One EXIF property of an image.
    /// </summary>
    public class ExifProperty
    {
        internal ExifProperty(ExifTag tag, object value)
        {
            Tag = tag;
            Value = value;
        }

        internal ExifTag Tag { get; }

        /// <summary>
        /// The tag's name, for example "ImageDescription".
        /// </summary>
        public string Name
        {
            get
            {
                return Tag.ToString();
            }
        }

        /// <summary>
        /// The property's value (a string for ImageDescription).
        /// </summary>
        public object Value { get; set; }
    }

    /// <summary>
    /// The EXIF properties of an image.
    /// </summary>
    public class ExifPropertyCollection : IEnumerable<ExifProperty>
    {
        private readonly List<ExifProperty> items = new List<ExifProperty>();

        /// <summary>
        /// Sets the tag to the value, adding the property if the image does not have it yet.
        /// </summary>
        public void Add(ExifTag tag, string value)
        {
            var existing = items.Find(p => p.Tag == tag);
            if (existing != null)
            {
                existing.Value = value;
            }
            else
            {
                items.Add(new ExifProperty(tag, value));
            }
        }

        /// <summary>
        /// Enumerates the properties.
        /// </summary>
        public IEnumerator<ExifProperty> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
