/*
 * Supplies numeric helpers for building grids and reading values from result maps, plus a value
 * holder for one operating point. linspace yields evenly spaced sample points.
 * BilinearInterpolation reads a value from a grid with weighting that skips NaN corners and with a
 * cut-off above a limit line. OneWorkpoint stores its inputs and derives a current magnitude, an
 * output power and an angle when it is constructed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mapper
{
    class Methode
    {
        /// <summary>
        /// xmin and xmax both included, stepss == Anzahl of steps
        /// </summary>
        public static List<double> linspace(double xmin, double xmax, int stepss)
        {
            List<double> hw = new List<double>();
            // With two or more steps the spacing is (xmax - xmin)/(stepss - 1), so both ends are
            // included: 0, 10, 5 gives 0, 2.5, 5, 7.5, 10. With 1, 0 or a negative count a single
            // midpoint is returned.
            if (stepss > 1)
            {
                double step = (xmax - xmin) / (stepss - 1);
                for (int i = 0; i < stepss; i++)
                    hw.Add(xmin + step * i);
                return hw;
            }
            else
            {
                hw.Add((xmin + xmax) / 2);
                return hw;
            }
        }

        //https://en.wikipedia.org/wiki/Bilinear_interpolation
        public static double BilinearInterpolation(List<double> x, List<double> y, double[,] z, double xval, double yval, double[,] xylimit)
        {
            // Stays NaN when the point lies outside the grid, including exactly on the last x or y
            // value, since each cell is half-open.
            double f = double.NaN;

            // Scans every cell; x and y must ascend for the bounds test to find the cell.
            for (int k = 0; k < x.Count() - 1; k++)
            {
                for (int j = 0; j < y.Count() - 1; j++)
                {
                    if ((xval >= x[k]) & (xval < x[k + 1]) & (yval >= y[j]) & (yval < y[j + 1]))
                    {
                        //x2 das ist das aus x[count()-1]
                        //x1 ist das aus x[0]
                        //x steigt und x2-x1 steigt
                        //y steigt und y2-y1 steigt
                        double frac1 = (x[k + 1] - xval) * (y[j + 1] - yval) / (x[k + 1] - x[k]) / (y[j + 1] - y[j]);//links unten
                        double frac2 = (xval - x[k]) * (y[j + 1] - yval) / (x[k + 1] - x[k]) / (y[j + 1] - y[j]);//rechts unten
                        double frac3 = (x[k + 1] - xval) * (yval - y[j]) / (x[k + 1] - x[k]) / (y[j + 1] - y[j]);//links
                        double frac4 = (xval - x[k]) * (yval - y[j]) / (x[k + 1] - x[k]) / (y[j + 1] - y[j]);//rechts oben

                        // uppTlimit is the limit line through columns k and k+1 of xylimit,
                        // evaluated at xval; at xval = x[k] it equals xylimit[1, k]. xylimit needs
                        // at least x.Count columns.
                        double ydiffg = xylimit[1, k + 1] - xylimit[1, k];
                        double xdiffg = xylimit[0, k] - xylimit[0, k + 1];
                        double uppTlimit = ydiffg / xdiffg * (xylimit[0, k] - xval) + xylimit[1, k];

                        // Corners are listed top-right, top-left, bottom-right, bottom-left, each
                        // paired with the weight of the opposite sub-rectangle; z is indexed [x,
                        // y].
                        double[] data = {z[k + 1, j + 1], z[k, j + 1], z[k + 1, j], z[k, j] };
                        double[] fracs = { frac4, frac3, frac2, frac1 };

                        int counter = 0;
                        double added = 0;

                        //ignore NaNs and redistribute frac
                        for (int s = 0; s < 4; s++)
                        {
                            // A NaN corner gets value 0 and its weight is shared equally among the
                            // others; for example, one NaN corner with weight 0.25 adds 0.25/3 to
                            // each of the other three. If all four are NaN, f comes out 0 and is
                            // turned into NaN.
                            if (Double.IsNaN(data[s]))
                            {
                                counter++;
                                added += fracs[s];
                                data[s] = 0;
                            }
                        }
                        double fracToAdd = added/(4-counter);
                        for (int s = 0; s < 4; s++)
                        {
                            // Selection is by data != 0, so a corner whose real value is exactly 0
                            // gets no share, just like a NaN corner.
                            if (data[s] != 0)
                                fracs[s] += fracToAdd;
                        }

                        f = data[3] * fracs[3] + data[2] * fracs[2] + data[1] * fracs[1] + data[0] * fracs[0];
                        // A result of exactly 0 is reported as NaN, as is any point on or above
                        // the limit line.
                        if (f == 0) f = double.NaN;

                        if (yval>=uppTlimit)
                        {
                            f = double.NaN;
                        }

                        
                    }
                }
            }

            return f;
        }
    }

    class OneWorkpoint
    {
        double t;
        double iq, id;
        double ull;
        double pv;
        double eta;
        double n;

        double gamma;
        double ig;
        double pout;

        /// <summary>
        /// ig is sqrt(iq² + id²)/sqrt(2); pout is t times angular speed from n in 1/min, so t 10
        /// and n 3000 give 10 * 3000 / 60 * 2π ≈ 3141.6; gamma is atan2(id, iq) in degrees, so iq 0
        /// and id -10 give -90.
        /// </summary>
        public OneWorkpoint(double t, double iq, double id, double ull, double pv, double eta, double n)
        {
            this.iq = iq;
            this.id = id;
            this.ull = ull;
            this.t = t;
            this.pv = pv;
            this.eta = eta;
            this.n = n;

            ig = Math.Sqrt(this.iq * this.iq + this.id * this.id) / Math.Sqrt(2);
            pout = this.t * this.n / 60 * 2 * Math.PI;
            gamma = Math.Atan2(this.id, this.iq) * 180 / Math.PI;
        }

        /// <summary>
        /// Every field is NaN, including the derived ones.
        /// </summary>
        public OneWorkpoint()
        {
            iq = double.NaN;
            id = double.NaN;
            ull = double.NaN;
            t = double.NaN;
            pv = double.NaN;
            eta = double.NaN;
            n = double.NaN;
            ig = double.NaN;
            pout = double.NaN;
            gamma = double.NaN;
        }

        public double getT()
        {
            return t;
        }

        public double getIq()
        {
            return iq;
        }

        public double getId()
        {
            return id;
        }

        public double getUll()
        {
            return ull;
        }

        public double getPv()
        {
            return pv;
        }

        public double getEta()
        {
            return eta;
        }

        public double getIg()
        {
            return ig;
        }
        public double getPout()
        {
            return pout;
        }

        public double getN()
        {
            return n;
        }

        public double getGamma()
        {
            return gamma;
        }
    }
}
