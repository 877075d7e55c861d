using Avalonia;
using GlmSharp;
using System;

namespace Eltador
{
    public static class Calculator
    {
        public static double RadianToDegree(double radian) => radian * 180 / Math.PI;
    }

    public static class VectorExtensions
    {
        /// <summary>
        /// The signed angle in degrees from one vector to another; clockwise on screen is positive.
        /// </summary>
        public static double AngleTo(this Vector from, Vector to) =>
            Calculator.RadianToDegree(Math.Atan2(from.X * to.Y - from.Y * to.X, from.X * to.X + from.Y * to.Y));
    }
}

namespace Eltador.ExtensionMethods
{
    public static class ExtensionMethods
    {
        public static int Clamp(this int value, int min, int max) => Math.Clamp(value, min, max);

        public static double Clamp(this double value, double min, double max) => Math.Clamp(value, min, max);

        public static Point ToPoint(this dvec2 vector) => new(vector.x, vector.y);

        public static dvec2 ToDVec2(this Point point) => new(point.X, point.Y);
    }
}
