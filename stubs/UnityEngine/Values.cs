// Stand-in for the Unity engine (UnityEngine), written for this project so the mod can build and
// run here without Unity. It is not part of the mod. Colours, colour parsing and the small
// geometry and math types the mod uses.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b) : this(r, g, b, 1f)
        {
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);

        /// <summary>Each byte channel divided by 255.</summary>
        public static implicit operator Color(Color32 c)
        {
            return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        }
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>Each channel clamped to 0..1, times 255, rounded.</summary>
        public static implicit operator Color32(Color c)
        {
            return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        }

        private static byte ToByte(float channel)
        {
            return (byte)Math.Round(Mathf.Clamp(channel, 0f, 1f) * 255f);
        }
    }

    public static class ColorUtility
    {
        /// <summary>Unity's colour names and their #RRGGBB values.</summary>
        private static readonly Dictionary<string, string> s_names =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["red"] = "FF0000", ["cyan"] = "00FFFF", ["blue"] = "0000FF", ["darkblue"] = "0000A0",
                ["lightblue"] = "ADD8E6", ["purple"] = "800080", ["yellow"] = "FFFF00", ["lime"] = "00FF00",
                ["fuchsia"] = "FF00FF", ["white"] = "FFFFFF", ["silver"] = "C0C0C0", ["grey"] = "808080",
                ["black"] = "000000", ["orange"] = "FFA500", ["brown"] = "A52A2A", ["maroon"] = "800000",
                ["green"] = "008000", ["olive"] = "808000", ["navy"] = "000080", ["teal"] = "008080",
                ["aqua"] = "00FFFF", ["magenta"] = "FF00FF",
            };

        /// <summary>
        /// Accepts #RGB, #RGBA, #RRGGBB and #RRGGBBAA (hex digits in either case) and Unity's colour
        /// names. Alpha is 1 when not given. Anything else gives false.
        /// </summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            if (string.IsNullOrEmpty(htmlString))
            {
                return false;
            }

            string hex;
            if (htmlString[0] == '#')
            {
                hex = htmlString.Substring(1);
            }
            else if (!s_names.TryGetValue(htmlString, out hex))
            {
                return false;
            }

            int digitsPerChannel;
            if (hex.Length == 3 || hex.Length == 4)
            {
                digitsPerChannel = 1;
            }
            else if (hex.Length == 6 || hex.Length == 8)
            {
                digitsPerChannel = 2;
            }
            else
            {
                return false;
            }

            var channels = new byte[] { 0, 0, 0, 255 };
            for (int i = 0; i < hex.Length / digitsPerChannel; i++)
            {
                string digits = hex.Substring(i * digitsPerChannel, digitsPerChannel);
                // Hex digits only: AllowHexSpecifier alone takes no sign and no white space.
                if (!int.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int value))
                {
                    return false;
                }
                // A single digit stands for itself repeated: F means FF.
                channels[i] = (byte)(digitsPerChannel == 1 ? value * 17 : value);
            }

            color = new Color32(channels[0], channels[1], channels[2], channels[3]);
            return true;
        }

        /// <summary>Six upper-case hex digits, without '#'; alpha is left out.</summary>
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2", CultureInfo.InvariantCulture)
                + c.g.ToString("X2", CultureInfo.InvariantCulture)
                + c.b.ToString("X2", CultureInfo.InvariantCulture);
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max)
        {
            if (value < min)
            {
                return min;
            }
            return value > max ? max : value;
        }

        public static float Abs(float f) => Math.Abs(f);

        public static float Max(float a, float b) => a > b ? a : b;

        public static float Min(float a, float b) => a < b ? a : b;
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; }
        public float y { get; }
        public float width { get; }
        public float height { get; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
    }
}
