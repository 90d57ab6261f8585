// Stand-in for Android.Text, Android.Graphics, Android.Media and Android.Util: input filters,
// bitmaps, tones and the small collections that the app passes around.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using Android.App;
using Java.Lang;
using Object = Java.Lang.Object;

namespace Android.Text
{
    public interface IInputFilter
    {
        ICharSequence FilterFormatted(ICharSequence source, int start, int end, ISpanned dest, int dstart, int dend);
    }

    public interface ISpanned : ICharSequence
    {
    }

    public class SpannedString : Object, ISpanned
    {
        private readonly string _text;

        public SpannedString(string text)
        {
            _text = text;
        }

        public override string ToString()
        {
            return _text;
        }
    }
}

namespace Android.Graphics
{
    public enum Format
    {
        Unknown = 0
    }

    public class Bitmap : Object
    {
        public int Width { get; internal set; }
        public int Height { get; internal set; }
    }

    public static class BitmapFactory
    {
        /// <summary>
        /// Decodes a PNG image's size; anything else gives null, as undecodable data does on Android.
        /// </summary>
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (length < 24 || !new ReadOnlySpan<byte>(data, offset, 8).SequenceEqual(png))
            {
                return null;
            }
            return new Bitmap
            {
                Width = BinaryPrimitives.ReadInt32BigEndian(new ReadOnlySpan<byte>(data, offset + 16, 4)),
                Height = BinaryPrimitives.ReadInt32BigEndian(new ReadOnlySpan<byte>(data, offset + 20, 4))
            };
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Object
    {
    }
}

namespace Android.Media
{
    public enum Stream
    {
        Music = 3
    }

    public enum Tone
    {
        CdmaLowL = 29,
        CdmaCallSignalIsdnNormal = 45
    }

    public class ToneGenerator : Object
    {
        public ToneGenerator(Stream streamType, int volume)
        {
        }

        /// <summary>
        /// This stub plays nothing: it only reports the tone to the host and always returns true,
        /// where Android plays it.
        /// </summary>
        public bool StartTone(Tone toneType, int durationMs)
        {
            Host.Report("tone: " + toneType);
            return true;
        }
    }
}

namespace Android.Util
{
    public class DisplayMetrics : Object
    {
        public int WidthPixels { get; set; }
        public int HeightPixels { get; set; }
    }

    public class SparseArray : Object
    {
        private readonly SortedList<int, Object> _items = new SortedList<int, Object>();

        public void Append(int key, Object value)
        {
            _items[key] = value;
        }

        public int Size()
        {
            return _items.Count;
        }

        public Object ValueAt(int index)
        {
            return _items.Values[index];
        }
    }
}
