/*
 * Models the parabola y = A*x*x + B*x + C, built from given coefficients, from three points solved
 * exactly, or from a point array fitted by least squares. Each constructor sets bValid only when
 * it finds a usable curve, and GetY and GetVertex return false without a result otherwise. R2
 * holds the fit's coefficient of determination, 1.0 for exact constructions and 0.0 when
 * construction fails. The least-squares constructor calls GetY on itself to measure residuals, so
 * the coefficients and bValid must be set before that.
 */
using System;
using System.Drawing;

class Parabola
{
    private double A, B, C;
    /// <summary>
    /// Coefficient of determination reported by GetR2.
    /// </summary>
    private double R2;
    /// <summary>
    /// Gates GetY and GetVertex.
    /// </summary>
    bool bValid;
    /// <summary>
    /// Tolerance for treating any value as zero in every test of this class.
    /// </summary>
    double epsilon = 0.00000001;

    /// <summary>
    /// Default constructor
    /// </summary>
    public Parabola()
    {
        A = 0.0;
        B = 0.0;
        C = 0.0;
        R2 = 0.0;
        bValid = false;
    }

    /// <summary>
    /// Provides constructor with 3 input variables
    /// </summary>
    public Parabola(double p_dA, double p_dB, double p_dC)
    {
        A = p_dA;
        B = p_dB;
        C = p_dC;
        // R2 is 1.0 even when A fails the check below.
        R2 = 1.0;

        // An A within epsilon of zero describes a line, so bValid keeps its default false.
        if (Math.Abs(A) > epsilon)
        {
            bValid = true;
        }
    }

    /// <summary>
    /// Provides constructor with 3 input point coordinates
    /// </summary>
    public Parabola(PointF P1, PointF P2, PointF P3)
    {
        bValid = false;
        A = 0.0;
        B = 0.0;
        C = 0.0;
        R2 = 0.0;

        // Equals (x2-x1)(x3-x2)(x3-x1), so it is zero when any two X values coincide.
        double dCondition = (P3.X * P3.X - P2.X * P2.X) * (P2.X - P1.X);
        dCondition -= (P2.X * P2.X - P1.X * P1.X) * (P3.X - P2.X);

        if (Math.Abs(dCondition) > epsilon)
        {
            double deltay = (P2.X - P1.X) * (P3.Y - P2.Y);
            deltay -= (P3.X - P2.X) * (P2.Y - P1.Y);

            // For points (0,0), (1,1), (2,4): dCondition = 3*1 - 1*1 = 2 and deltay = 1*3 - 1*1 =
            // 2, giving A = 1, then B = 0 and C = 0.
            A = deltay / dCondition;

            dCondition = P3.X - P2.X;
            if (Math.Abs(dCondition) > epsilon)
            {
                deltay = P3.Y - P2.Y;
                deltay -= A * (P3.X * P3.X - P2.X * P2.X);
                // B is the slope between P2 and P3 once the A term is removed.
                B = deltay / dCondition;

                // C makes the curve pass through P1.
                C = P1.Y - A * P1.X * P1.X - B * P1.X;
                R2 = 1.0;
                bValid = true;
            }
        }
    }

    /// <summary>
    /// Provides constructor with array of input point coordinates.
    /// Uses least squares fitting to find parabolic coefficients C, B and A of
    ///      y = C + B*x + A*x*x
    /// from a list of point values y(x) stored in array of points.
    /// </summary>
    public Parabola(PointF[] Points, bool bIgnore00)
    {
        A = B = C = R2 = 0.0;
        bValid = false;

        // Fewer than three points leave all coefficients zero and the curve invalid.
        if (Points.Length > 2)
        {
                    PointF pt;
                    double sumx = 0.0, sumxx2 = 0.0, sumxx3 = 0.0, sumxx4 = 0.0,
                           sumy = 0.0, sumyx = 0.0, sumyxx = 0.0, sum = 0.0, sumyy;
                    long np = 0;

                    for (int count = 0; count < Points.Length; count++)
                    {
                        pt = Points[count];
                        // With bIgnore00 set, a point is skipped when either its X or its Y is
                        // within epsilon of zero.
                        if (bIgnore00 == false || (bIgnore00 && Math.Abs(pt.X) > epsilon  && Math.Abs(pt.Y) > epsilon))
                        {
                            sumx += pt.X;
                            sumxx2 += (pt.X) * (pt.X);
                            sumxx3 += (pt.X) * (pt.X) * (pt.X);
                            sumxx4 += (pt.X) * (pt.X) * (pt.X) * (pt.X);
                            sumy += (pt.Y);
                            sumyx += (pt.Y) * (pt.X);
                            sumyxx += (pt.Y) * (pt.X) * (pt.X);
                            np++;
                        }
                    }

                    // Cofactors of the symmetric normal equation matrix
                    double NpConstant = (double)np;
                    // Cofactors of the normal-equation matrix with rows (sumxx4, sumxx3, sumxx2),
                    // (sumxx3, sumxx2, sumx), (sumxx2, sumx, np).
                    double cof11 = NpConstant * sumxx2 - sumx * sumx;
                    double cof12 = -(NpConstant * sumxx3 - sumx * sumxx2);
                    double cof13 = sumx * sumxx3 - sumxx2 * sumxx2;
                    double cof22 = NpConstant * sumxx4 - sumxx2 * sumxx2;
                    double cof23 = -(sumx * sumxx4 - sumxx2 * sumxx3);
                    double cof33 = sumxx2 * sumxx4 - sumxx3 * sumxx3;
                    // Determinant of that matrix; a near-zero value leaves the curve invalid and
                    // R2 at 0.0.
                    sum = sumxx4 * cof11 + sumxx3 * cof12 + sumxx2 * cof13;
                    if (Math.Abs(sum) > epsilon)
                    {
                        // Adjugate times the right-hand side (sumyxx, sumyx, sumy), divided by the
                        // determinant.
                        A = (sumyxx * cof11 + sumyx * cof12 + sumy * cof13) / sum;
                        B = (sumyxx * cof12 + sumyx * cof22 + sumy * cof23) / sum;
                        C = (sumyxx * cof13 + sumyx * cof23 + sumy * cof33) / sum;
                        bValid = true;

                        sumyy = 0.0;
                        double sumyySoFar = 0.0;
                        double meany;
                        double fittedY = 0.0;
                        int count, noPoints;
                        noPoints = Points.Length;

                        sum = 0.0;
                        // Mean and residuals are taken over every point in the array, including
                        // those skipped by bIgnore00.
                        for (count = 0; count < noPoints; count++) sum += (Points[count]).Y;
                        sum /= noPoints;
                        meany = sum;

                        for (count = 0; count < noPoints; count++)
                        {
                            sumyy += ((Points[count]).Y - meany) * ((Points[count]).Y - meany);
                            if (GetY((Points[count]).X, ref fittedY) == true)
                            {
                                sumyySoFar += ((Points[count]).Y - fittedY) * ((Points[count]).Y - fittedY);
                            }
                        }

                        if (Math.Abs(sumyy) > epsilon)
                        {
                            // R2 = 1 - residual sum / total sum; a residual sum of 2 against a
                            // total of 10 gives 0.8.
                            R2 = 1.0 - sumyySoFar / sumyy;
                        }
                        else if (3 == Points.Length)
                        {
                            // All Y values equal with exactly three points counts as a perfect
                            // fit; otherwise R2 stays 0.0.
                            R2 = 1.0;
                        }
                    }
        }
    }

    /// <summary>
    /// Default destructor
    /// </summary>
    ~Parabola()
    {
    }

    public bool GetVertex(ref PointF Vertex)
    {
        bool bResult = false;
        if (bValid && Math.Abs(A) > epsilon)
        {
            // For A = 1, B = -4, C = 3 the vertex is X = 2, Y = 4 - 8 + 3 = -1.
            Vertex.X = (float)(-B / (2.0 * A));
            // Y is evaluated at the float-rounded X.
            Vertex.Y = (float)(A * Vertex.X * Vertex.X + B * Vertex.X + C);
            bResult = true;
        }
        return bResult;
    }

    public bool GetY(double X, ref double Y)
    {
        bool bResult = false;
        Y = 0.0;
        if (bValid)
        {
            Y = A * X * X + B * X + C;
            bResult = true;
        }
        return bResult;
    }

    public double GetR2()
    {
        return R2;
    }
}
