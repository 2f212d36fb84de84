// Stand-in for Android's Mono.Android (Android.Graphics), drawing through SkiaSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using SkiaSharp;

namespace Android.Graphics
{
    /// <summary>Decodes the app's drawables (Resources/drawable/NAME.png) into Bitmaps.</summary>
    public class BitmapFactory : Java.Lang.Object
    {
        /// <summary>Decoding options.</summary>
        public class Options : Java.Lang.Object
        {
            /// <summary>Density scaling; the stand-in screen has density 1, so the pixels are never scaled.</summary>
            public bool InScaled { get; set; } = true;

            /// <summary>Values above 1 decode the image that many times smaller in each direction.</summary>
            public int InSampleSize { get; set; }
        }

        private static readonly object _lock = new object();
        private static Dictionary<int, string> _names;
        private static string _drawable_dir;

        /// <summary>Decodes the drawable with resource id `id`; an unknown id or missing file throws, as Resources.NotFoundException does.</summary>
        public static Bitmap DecodeResource(Android.Content.Res.Resources res, int id, Options opts)
        {
            string file = DrawableFile(id);
            SKBitmap bitmap = SKBitmap.Decode(file);
            if (bitmap == null) return null;

            int sample = opts == null ? 1 : opts.InSampleSize;
            if (sample > 1)
            {
                SKImageInfo info = new SKImageInfo(Math.Max(1, bitmap.Width / sample), Math.Max(1, bitmap.Height / sample));
                SKBitmap smaller = bitmap.Resize(info, new SKSamplingOptions(SKFilterMode.Linear));
                bitmap.Dispose();
                bitmap = smaller;
            }
            return new Bitmap(bitmap);
        }

        private static string DrawableFile(int id)
        {
            lock (_lock)
            {
                if (_names == null || !_names.ContainsKey(id)) _names = DrawableNames();
                if (_drawable_dir == null) _drawable_dir = DrawableDir();
            }

            if (!_names.TryGetValue(id, out string name))
                throw new FileNotFoundException(string.Format("Resource ID #0x{0:x} is not a Resource.Drawable id", id));

            string file = System.IO.Path.Combine(_drawable_dir, name + ".png");
            if (File.Exists(file)) return file;
            foreach (string other in Directory.GetFiles(_drawable_dir, "*.png"))
            {
                if (string.Equals(System.IO.Path.GetFileNameWithoutExtension(other), name, StringComparison.OrdinalIgnoreCase)) return other;
            }
            throw new FileNotFoundException("Drawable not found", file);
        }

        // The const int fields of every loaded class Resource.Drawable (the app's generated ids), by value.
        private static Dictionary<int, string> DrawableNames()
        {
            Dictionary<int, string> names = new Dictionary<int, string>();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }

                foreach (Type type in types)
                {
                    if (type == null || type.Name != "Drawable" || type.DeclaringType == null || type.DeclaringType.Name != "Resource") continue;
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                    {
                        if (field.IsLiteral && field.FieldType == typeof(int)) names[(int)field.GetRawConstantValue()] = field.Name;
                    }
                }
            }
            return names;
        }

        // Resources/drawable of the app folder that the device found
        private static string DrawableDir()
        {
            return System.IO.Path.Combine(Android.App.DeviceHost.AppDir, "Resources", "drawable");
        }
    }
}
