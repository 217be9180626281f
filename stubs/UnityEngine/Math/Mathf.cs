// Stand-in for the Unity engine: Mathf (float math helpers in Unity's conventions, degrees where Unity uses them).
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public const float Infinity = float.PositiveInfinity;

        /// <summary>The smallest positive float (float.Epsilon), as in Unity.</summary>
        public static readonly float Epsilon = float.Epsilon;

        public static float Sin(float f) { return (float)Math.Sin(f); }
        public static float Cos(float f) { return (float)Math.Cos(f); }
        public static float Tan(float f) { return (float)Math.Tan(f); }
        public static float Asin(float f) { return (float)Math.Asin(f); }
        public static float Acos(float f) { return (float)Math.Acos(f); }
        public static float Atan(float f) { return (float)Math.Atan(f); }
        public static float Atan2(float y, float x) { return (float)Math.Atan2(y, x); }
        public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
        public static float Exp(float power) { return (float)Math.Exp(power); }
        public static float Log(float f) { return (float)Math.Log(f); }

        public static float Abs(float f) { return Math.Abs(f); }
        public static int Abs(int value) { return Math.Abs(value); }

        public static float Min(float a, float b) { return a < b ? a : b; }

        public static float Min(params float[] values)
        {
            if (values.Length == 0) {
                return 0f;
            }
            float m = values[0];
            for (int i = 1; i < values.Length; i++) {
                if (values[i] < m) {
                    m = values[i];
                }
            }
            return m;
        }


        public static int Min(int a, int b) { return a < b ? a : b; }

        public static float Max(float a, float b) { return a > b ? a : b; }

        public static float Max(params float[] values)
        {
            if (values.Length == 0) {
                return 0f;
            }
            float m = values[0];
            for (int i = 1; i < values.Length; i++) {
                if (values[i] > m) {
                    m = values[i];
                }
            }
            return m;
        }


        public static int Max(int a, int b) { return a > b ? a : b; }

        /// <summary>1 for zero and positive values, -1 for negative ones.</summary>
        public static float Sign(float f) { return f >= 0f ? 1f : -1f; }

        public static float Clamp(float value, float min, float max)
        {
            if (value < min) {
                value = min;
            } else if (value > max) {
                value = max;
            }
            return value;
        }

        public static float Clamp01(float value)
        {
            if (value < 0f) {
                return 0f;
            }
            if (value > 1f) {
                return 1f;
            }
            return value;
        }

        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
        public static int CeilToInt(float f) { return (int)Math.Ceiling(f); }

        /// <summary>Lerp with t clamped to [0,1].</summary>
        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * Clamp01(t);
        }

        /// <summary>Lerp between angles in degrees, the short way round (wraps at 360).</summary>
        public static float LerpAngle(float a, float b, float t)
        {
            float delta = Repeat(b - a, 360f);
            if (delta > 180f) {
                delta -= 360f;
            }
            return a + delta * Clamp01(t);
        }

        /// <summary>Where value lies between a and b, clamped to [0,1]; 0 when a == b.</summary>
        public static float InverseLerp(float a, float b, float value)
        {
            if (a != b) {
                return Clamp01((value - a) / (b - a));
            }
            return 0f;
        }

        /// <summary>The shortest difference from current to target, in degrees, in (-180,180].</summary>
        public static float DeltaAngle(float current, float target)
        {
            float delta = Repeat(target - current, 360f);
            if (delta > 180f) {
                delta -= 360f;
            }
            return delta;
        }

        /// <summary>Wraps t into [0,length).</summary>
        private static float Repeat(float t, float length)
        {
            return Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
        }

        /// <summary>True when a and b differ by less than a relative 1e-6 (or a few float.Epsilon near zero).</summary>
        public static bool Approximately(float a, float b)
        {
            return Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8f);
        }
    }
}
