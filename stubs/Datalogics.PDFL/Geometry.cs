// Stand-in for Datalogics PDFL (third-party, not served by any registry): rectangles, matrices and page
// rotations (Datalogics.PDFL.Rect, Matrix, PageRotation), declared from what the Selmevex callers use.
using System;

namespace Datalogics.PDFL
{
	/// <summary>
	/// An axis-aligned rectangle in PDF user space.
	/// </summary>
	public class Rect
	{
		internal Rect(double llx, double lly, double urx, double ury)
		{
			LLx = Math.Min(llx, urx);
			LLy = Math.Min(lly, ury);
			URx = Math.Max(llx, urx);
			URy = Math.Max(lly, ury);
		}

		/// <summary>
		/// Gets the left edge.
		/// </summary>
		public double LLx { get; }

		/// <summary>
		/// Gets the bottom edge.
		/// </summary>
		public double LLy { get; }

		/// <summary>
		/// Gets the width.
		/// </summary>
		public double Width => URx - LLx;

		/// <summary>
		/// Gets the height.
		/// </summary>
		public double Height => URy - LLy;

		internal double URx { get; }

		internal double URy { get; }

		/// <summary>
		/// Gets the bounding rectangle of this rectangle transformed by a matrix.
		/// </summary>
		public Rect Transform(Matrix matrix)
		{
			matrix.TransformPoint(LLx, LLy, out var x1, out var y1);
			matrix.TransformPoint(URx, LLy, out var x2, out var y2);
			matrix.TransformPoint(URx, URy, out var x3, out var y3);
			matrix.TransformPoint(LLx, URy, out var x4, out var y4);

			return new Rect(
				Math.Min(Math.Min(x1, x2), Math.Min(x3, x4)),
				Math.Min(Math.Min(y1, y2), Math.Min(y3, y4)),
				Math.Max(Math.Max(x1, x2), Math.Max(x3, x4)),
				Math.Max(Math.Max(y1, y2), Math.Max(y3, y4)));
		}
	}

	/// <summary>
	/// A PDF transformation matrix [a b c d h v]: x' = a x + c y + h, y' = b x + d y + v.
	/// </summary>
	public class Matrix
	{
		private readonly double a;
		private readonly double b;
		private readonly double c;
		private readonly double d;
		private readonly double h;
		private readonly double v;

		/// <summary>
		/// Creates a matrix from its six coefficients.
		/// </summary>
		public Matrix(double a, double b, double c, double d, double h, double v)
		{
			this.a = a;
			this.b = b;
			this.c = c;
			this.d = d;
			this.h = h;
			this.v = v;
		}

		internal void TransformPoint(double x, double y, out double transformedX, out double transformedY)
		{
			transformedX = a * x + c * y + h;
			transformedY = b * x + d * y + v;
		}
	}

	/// <summary>
	/// Rotation of a page, clockwise when shown.
	/// </summary>
	public enum PageRotation
	{
		/// <summary>Not rotated.</summary>
		Rotate0 = 0,
		/// <summary>Rotated by 90 degrees.</summary>
		Rotate90 = 90,
		/// <summary>Rotated by 180 degrees.</summary>
		Rotate180 = 180,
		/// <summary>Rotated by 270 degrees.</summary>
		Rotate270 = 270
	}
}
