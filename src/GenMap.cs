/*
 * Builds efficiency, loss, current, angle, voltage and power maps over speed and torque from a
 * machine model. calc takes each speed in parallel and works through d/q current pairs, either a
 * full grid or a line at one fixed angle. It keeps the pairs that stay inside the current and
 * line-voltage limits and rates each kept pair for torque, losses and efficiency. For each torque
 * target it then picks one point by mode. saveMaps stores these picks in coarse maps, and
 * interpolMaps resamples them onto a grid inter_fac times finer. The setters must be called before
 * calc, and index together with the start, finish, ready and breakflag fields report progress.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;
namespace Mapper
{
    class GenMap
    {

        /// <summary>
        /// maxeta keeps the point with the highest efficiency for each torque target, and
        /// mincurrent keeps the one with the lowest getIg. constgamma sweeps the currents along the
        /// single angle gamma (in degrees) and takes the middle match.
        /// </summary>
        public enum modus {maxeta, mincurrent, constgamma};
        /// <summary>
        /// Counts of speed and torque targets. calc multiplies each by 5 to get the iq and id step
        /// counts, so the defaults give 300 × 300 = 90000 current pairs for each speed.
        /// </summary>
        private int nstep = 60, tstep = 60;
        private int iqstep = 300, idstep = 300;
        /// <summary>
        /// Coarse maps with nstep speed rows and tstep torque columns, filled by saveMaps from
        /// best_at_all.
        /// </summary>
        private double[,] etamap = null, powermap = null, pvmap = null, currentmap = null, gammamap = null, voltagemap = null;
        /// <summary>
        /// Resampled maps, inter_fac times finer on each axis (360 × 360 with the defaults); cells
        /// above the highest reachable speed hold NaN.
        /// </summary>
        private double[,] etamap_int = null, powermap_int = null, pvmap_int = null, currentmap_int = null, gammamap_int = null, voltagemap_int = null;
        /// <summary>
        /// Row 0 holds the speed and row 1 the torque of every coarse point, flattened as i * tstep
        /// + j; for example, i 2 and j 5 with tstep 60 gives column 125.
        /// </summary>
        private double[,] support = null;
        private List<double> nlist=null, tlist=null, nlist_int = null, tlist_int = null, iqlist=null, idlist=null;
        private double ld = 0.0012, lq = 0.0008, psipm = 0.03, rphase = 0.3;
        private short np = 8;
        private double imax_rms = 20.0, umaxll_rms = 48.0, nmax = 5000, tmax = 0.0;
        /// <summary>
        /// Friction torque tfric is scaled by (n / ntfric)^powertfric and multiplied by omegam.
        /// With powertfric at 0 the torque stays constant and only its power grows with speed.
        /// </summary>
        private double tfric = 0.02, ntfric = 1000.0, powertfric=0.0;
        /// <summary>
        /// Iron loss pfe applies at speed npfe and is scaled by (n / npfe)^powerpfe, so the
        /// defaults give 5 × 2² = 20 at 2000 rpm.
        /// </summary>
        private double pfe = 5.0, npfe = 1000.0, powerpfe = 2.0;
        private modus mod = modus.maxeta;
        private double gamma = 0.0;
        private bool start = false, finish = false, ready = false, breakflag = false;
        /// <summary>
        /// One array of tstep chosen points for each speed index. The row of any speed whose loop
        /// returned early on breakflag stays null.
        /// </summary>
        private OneWorkpoint[][] best_at_all = null;
        /// <summary>
        /// Row 0 holds the speed and row 1 the largest reached torque of each coarse speed row.
        /// </summary>
        private double[,] max_at_all = null;
        /// <summary>
        /// Progress counter. It rises once per speed row in calc, once per speed row in saveMaps
        /// and once per fine row in interpolMaps, so a full run adds nstep * (2 + inter_fac), which
        /// is 480 with the defaults. calc does not set it back to zero.
        /// </summary>
        public int index = 0, inter_fac = 6;
        /// <summary>
        /// Half-width, in percent, of the band that matches computed torques to a torque target.
        /// </summary>
        public double toleranz = 2.5;

        public void setNstep(int val)
        {
            nstep = val;
        }
        public void setTstep(int val)
        {
            tstep = val;
        }
        /// <summary>
        /// Returns the fine speed axis once interpolMaps has run; until then it returns a
        /// two-element array of zeros. getTlist does the same for torque.
        /// </summary>
        public double[] getNlist()
        {
            if (nlist_int != null)
            {
                return nlist_int.ToArray(); 
            }
            else
            {
                return new double[2];
            }
        }
        public double[] getTlist()
        {
            if (tlist_int != null)
            {
                return tlist_int.ToArray();
            }
            else
            {
                return new double[2];
            }
        }
        public void setLd(double val)
        {
            ld = val;
        }
        public void setLq(double val)
        {
            lq = val;
        }
        public void setPsipm(double val)
        {
            psipm = val;
        }
        public void setRphase(double val)
        {
            rphase = val;
        }
        public void setNp(short val)
        {
            np = val;
        }
        public void setImax(double val)
        {
            imax_rms = val;
        }
        public void setUmax(double val)
        {
            umaxll_rms = val;
        }
        public void setNmax(double val)
        {
            nmax = val;
        }
        public void setTfric(double val)
        {
            tfric = val;
        }
        public void setNTfric(double val)
        {
            ntfric = val;
        }
        public void setPowerTfric(double val)
        {
            powertfric = val;
        }
        public void setPfe(double val)
        {
            pfe = val;
        }
        public void setNPfe(double val)
        {
            npfe = val;
        }
        public void setPowerPfe(double val)
        {
            powerpfe = val;
        }
        public void setModus(modus val)
        {
            mod = val;
        }
        public void setGammaModus(double val)
        {
            gamma = val;
        }
        public bool isStarted()
        {
            return start;
        }
        public bool isFinished()
        {
            return finish;
        }
        public bool isReady()
        {
            return ready;
        }
        /// <summary>
        /// Only sets flags. Every Parallel.For body in calc, saveMaps and interpolMaps checks
        /// breakflag and returns, and calc then leaves finish and ready as they were.
        /// </summary>
        public void breakCalc()
        {
            breakflag = true;
            start = false;
        }
        /// <summary>
        /// Clears finish, so finish marks only a result that has not yet been collected; ready
        /// stays true once set.
        /// </summary>
        public void Resultreaded()
        {
            finish = false;
        }
        public double getTmax()
        {
            return tmax;
        }
        public double getNmax()
        {
            return nmax;
        }
        public int getIndex()
        {
            return index;
        }
        public int getNstep()
        {
            return nstep;
        }
        public int getTstep()
        {
            return tstep;
        }
        public double[,] getTmaxList()
        {
            return max_at_all;
        }
        public OneWorkpoint[][] getResult()
        {
            return best_at_all;
        }
        public double[,] getEtaInt()
        {
            return etamap_int;
        }
        public double[,] getGammaInt()
        {
            return gammamap_int;
        }
        public double[,] getCurrentInt()
        {
            return currentmap_int;
        }
        public double[,] getVoltageInt()
        {
            return voltagemap_int;
        }
        public double[,] getPowerInt()
        {
            return powermap_int;
        }
        public double[,] getPvInt()
        {
            return pvmap_int;
        }
        public double[,] getSupport()
        {
            return support;
        }
        public int getInterfac()
        {
            return inter_fac;
        }


        /// <summary>
        /// Runs synchronously. It first scans every speed in parallel and then calls saveMaps and
        /// interpolMaps, returning when all three phases have finished or stopped on breakflag.
        /// </summary>
        public void calc()
        {
            start = true;
            finish = false;
            breakflag = false;
            #region Init

            int idiqfac = 5;
            iqstep = tstep*idiqfac;
            idstep = nstep*idiqfac;

            // Peak value of the rms current limit: 20 A rms gives 28.28 A.
            double imax_peak = imax_rms * Math.Sqrt(2.0);
            // The defaults give calcTorque(-14.14, 28.28, 1, 0, 0) = 5.09 from the magnet term
            // minus 0.96 from the reluctance term, which is 4.13. Times 1.05 that makes tmax 4.34.
            // An omegam of 1 with zero losses leaves the loss term out.
            if(mod == modus.maxeta | mod == modus.mincurrent)
                tmax = calcTorque(-imax_peak/2, imax_peak,1.0,0.0,0.0)*1.05;
            else
                tmax = calcTorque(calcid(imax_peak, gamma), calciq(imax_peak, gamma), 1.0, 0.0, 0.0) * 1.05;
            // Speed and torque targets are built by Methode.linspace, running from 1% of each
            // maximum up to that maximum.
            nlist = Methode.linspace(nmax*0.01, nmax, nstep);
            tlist = Methode.linspace(tmax*0.01, tmax, tstep);
            if (mod == modus.maxeta | mod == modus.mincurrent)
            {
                idlist = Methode.linspace(-imax_peak, 0.0, idstep);
                iqlist = Methode.linspace(0.0, imax_peak, iqstep);
            }
            else
            {
                // In constant-angle mode there is a single line of iqstep * idstep points with id
                // = iq * tan(gamma), so gamma 0 gives id 0 at every point.
                iqlist = Methode.linspace(0, calciq(imax_peak, gamma), iqstep*idstep);
                idlist = new List<double>();
                foreach (double iq in iqlist)
                {
                    idlist.Add((iq / Math.Cos(gamma / 180.0 * Math.PI)) * Math.Sin(gamma / 180.0 * Math.PI));
                }
            }
            best_at_all = new OneWorkpoint[nstep][];
            max_at_all = new double[2, nstep];
            
            #endregion

            // Speeds are independent of each other. Each body writes only its own slot
            // best_at_all[nindex], so rows need no lock, while index is raised with Interlocked.
            Parallel.For(0, nlist.Count, nindex =>
            {
                double n = nlist[nindex];
                int tindex = 0;
                List<OneWorkpoint> as_all = new List<OneWorkpoint>();
                // At 1000 rpm omegam is 104.7 rad/s, and with np 8 omegae is 104.7 * 8 / 2 = 418.9
                // rad/s.
                double omegam = (n * Math.PI * 2) / 60.0;
                double omegae = omegam * np / 2;
                double pfe_cur_speed = (Math.Pow((n/npfe), powerpfe))*pfe;
                // With the default powertfric of 0 this is 0.02 * omegam, which is 2.09 at 1000
                // rpm.
                double ptfric_cur_speed = (Math.Pow((n / ntfric), powertfric)) * tfric * omegam;
                if (mod == modus.maxeta | mod == modus.mincurrent)
                {
                    foreach (double iq in iqlist)
                    {
                        foreach (double id in idlist)
                        {
                            double ull = calcUll(id, iq, omegae);
                            double i_rms = Math.Sqrt(id * id + iq * iq) / Math.Sqrt(2.0);

                            // Only pairs within both the rms current limit and the line-voltage
                            // limit become candidates. At high speed, most pairs with small
                            // negative id fail the voltage test.
                            if (i_rms <= imax_rms && ull <= umaxll_rms)
                            {
                                double p_Losses_Cu = 3.0 * rphase * (i_rms * i_rms);
                                double p_Losses = p_Losses_Cu + pfe_cur_speed + ptfric_cur_speed;

                                // calcTorque subtracts the iron and friction power divided by
                                // omegam, so torque is the shaft value after losses, and eta
                                // compares that output against copper, iron and friction losses.
                                double torque = calcTorque(id, iq, omegam, pfe_cur_speed, ptfric_cur_speed);
                                double pout = torque * omegam;
                                double eta = (pout) / (pout + p_Losses) * 100.0;
                                as_all.Add(new OneWorkpoint(torque, iq, id, ull, p_Losses, eta, n));
                                if (breakflag)
                                    return;
                            }
                        }
                    }
                }
                else
                {
                    // The two lists have the same length and are walked pairwise, giving one point
                    // per index on the constant-angle line.
                    for (int i = 0; i < idlist.Count; i++)
                    {
                        double iq = iqlist[i];
                        double id = idlist[i];
                        double ull = calcUll(id, iq, omegae);
                        double i_rms = Math.Sqrt(id * id + iq * iq) / Math.Sqrt(2.0);

                        if (i_rms <= imax_rms && ull <= umaxll_rms)
                        {
                            double p_Losses_Cu = 3.0 * rphase * (i_rms * i_rms);
                            double p_Losses = p_Losses_Cu + pfe_cur_speed + ptfric_cur_speed;

                            double torque = calcTorque(id, iq, omegam, pfe_cur_speed, ptfric_cur_speed);
                            double pout = torque * omegam;
                            double eta = (pout) / (pout + p_Losses) * 100.0;
                            as_all.Add(new OneWorkpoint(torque, iq, id, ull, p_Losses, eta, n));
                            if (breakflag)
                                return;
                        }
                    }
                }
                OneWorkpoint[] as_at_n = new OneWorkpoint[tstep];
                foreach (double t in tlist)
                {
                    // A point x matches target t when 0.975 * x.getT() < t < 1.025 * x.getT() at
                    // toleranz 2.5. For t = 2.0 this accepts torques between 1.951 and 2.051.
                    List<OneWorkpoint> as_t = as_all.FindAll(x => (t < x.getT()*(1+toleranz/100)) && (t > x.getT()*(1-toleranz/100)));

                    if (as_t.Count>0)
                    {
                        if (mod == modus.mincurrent)
                        {
                            var query = from o in as_t
                                        orderby o.getIg()
                                        select o;
                            as_at_n[tindex] = query.First();
                        }
                        if (mod == modus.maxeta)
                        {
                            var query = from o in as_t
                                        orderby o.getEta()
                                        select o;
                            as_at_n[tindex] = query.Last();
                        }
                        if (mod == modus.constgamma)
                        {
                            // Candidates keep the iq order of the sweep, so the middle one is
                            // taken; for 5 matches that is index 2.
                            as_at_n[tindex] = as_t[as_t.Count/2];
                        }
                    }
                    else
                    {
                        // With no matching point, the slot holds a default OneWorkpoint, and that
                        // placeholder is what saveMaps reads.
                        as_at_n[tindex] = new OneWorkpoint();
                    }
                    tindex++;
                    if (breakflag)
                        return;
                }
                best_at_all[nindex] = as_at_n;
                Interlocked.Increment(ref index);
            });

            saveMaps();
            interpolMaps();
            if (!breakflag)
            {
                start = false;
                finish = true;
                ready = true;
            }
        }

        /// <summary>
        /// Copies each chosen point into the coarse maps and records, for each speed row, the
        /// largest torque and its speed. breakflag is checked before every read, so rows that a
        /// stopped calc left null are not touched.
        /// </summary>
        private void saveMaps()
        {
            etamap = new double[nstep, tstep];
            gammamap = new double[nstep, tstep];
            currentmap = new double[nstep, tstep];
            voltagemap = new double[nstep, tstep];
            pvmap = new double[nstep, tstep];
            powermap = new double[nstep, tstep];
            support = new double[2, tstep * nstep];
            int k = tstep;
            int n = nstep;

            Parallel.For(0, n, i =>
            {
                double max_t = 0.0;
                double max_n = 0.0;
                for (int j = 0; j < k; j++)
                {
                    if (breakflag)
                        return;
                    etamap[i, j] = best_at_all[i][j].getEta();
                    currentmap[i, j] = best_at_all[i][j].getIg();
                    pvmap[i, j] = best_at_all[i][j].getPv();
                    gammamap[i, j] = best_at_all[i][j].getGamma()+0.000000001;
                    powermap[i, j] = best_at_all[i][j].getPout();
                    voltagemap[i, j] = best_at_all[i][j].getUll();
                    support[0, i * k + j] = best_at_all[i][j].getN();
                    support[1, i * k + j] = best_at_all[i][j].getT();
                    // max_t tracks the largest reachable torque at this speed and max_n its speed.
                    if (best_at_all[i][j].getT() > max_t)
                    {
                        max_t = best_at_all[i][j].getT();
                        max_n = best_at_all[i][j].getN();
                    }
                }
                max_at_all[1, i] = max_t;
                max_at_all[0, i] = max_n;
                Interlocked.Increment(ref index);
            });
        }

        private void interpolMaps()
        {
            int k = tstep*inter_fac;
            int n = nstep*inter_fac;
            etamap_int = new double[n, k];
            gammamap_int = new double[n, k];
            currentmap_int = new double[n, k];
            voltagemap_int = new double[n, k];
            pvmap_int = new double[n, k];
            powermap_int = new double[n, k];
            nlist_int = Methode.linspace(nmax * 0.01, nmax, n);
            tlist_int = Methode.linspace(tmax * 0.01, tmax, k);
            double nmaximum = 0.0;
            // Length / Rank is 2 * nstep / 2, so the loop runs once per coarse speed; with nstep
            // 60 that is 120 / 2 = 60 passes.
            for (int i = 0; i < max_at_all.Length / max_at_all.Rank; i++)
            {
                if (max_at_all[0, i] > nmaximum)
                    nmaximum = max_at_all[0, i];
            }
            Parallel.For(0, n, i =>
            {
                for (int j = 0; j < k; j++)
                {
                    double ns = nlist_int[i];
                    double ts = tlist_int[j];
                    // nmaximum is the highest speed at which some target had a point with positive
                    // torque. Fine cells above it are set to NaN instead of being interpolated.
                    if (ns <= nmaximum)
                    {
                        etamap_int[i, j] = Methode.BilinearInterpolation(nlist, tlist, etamap, ns, ts, max_at_all);
                        currentmap_int[i, j] = Methode.BilinearInterpolation(nlist, tlist, currentmap, ns, ts, max_at_all);
                        pvmap_int[i, j] = Methode.BilinearInterpolation(nlist, tlist, pvmap, ns, ts, max_at_all);
                        gammamap_int[i, j] = Methode.BilinearInterpolation(nlist, tlist, gammamap, ns, ts, max_at_all);
                        powermap_int[i, j] = Methode.BilinearInterpolation(nlist, tlist, powermap, ns, ts, max_at_all);
                        voltagemap_int[i, j] = Methode.BilinearInterpolation(nlist, tlist, voltagemap, ns, ts, max_at_all);
                    }
                    else
                    {
                        etamap_int[i, j] = double.NaN;
                        currentmap_int[i, j] = double.NaN;
                        pvmap_int[i, j] = double.NaN;
                        gammamap_int[i, j] = double.NaN;
                        powermap_int[i, j] = double.NaN;
                        voltagemap_int[i, j] = double.NaN;
                    }

                    if (breakflag)
                        return;

                }
                Interlocked.Increment(ref index);
            });
        }

        /// <summary>
        /// The torque is 1.5 * (np / 2) * iq * (psipm + (ld - lq) * id); with ld &gt; lq, a
        /// negative id lowers it.
        /// </summary>
        private double calcTorque(double id, double iq, double omegam, double pfe, double pfric)
        {
            double torque_pm = 1.5 * (np / 2.0) * iq * psipm;
            double torque_rel = 1.5 * (np / 2.0) * iq * id * (ld - lq);
            double torque_ges = (torque_pm + torque_rel) - (pfric + pfe) / omegam;
            return torque_ges;
        }

        /// <summary>
        /// Builds the d/q voltages from peak currents, divides by √2 for rms and multiplies by √3
        /// for the line-to-line value. With zero current at omegae 418.9, uq is 8.89, giving 15.39.
        /// </summary>
        private double calcUll(double id, double iq, double omegae)
        {
            double ud = (rphase * id) / Math.Sqrt(2.0) - omegae * lq * iq / Math.Sqrt(2.0);
            double uq = (rphase * iq) / Math.Sqrt(2.0) + omegae * ld * id / Math.Sqrt(2.0) + omegae * psipm / Math.Sqrt(2.0);
            return Math.Sqrt(ud * ud + uq * uq) * Math.Sqrt(3.0);
        }

        /// <summary>
        /// Splits a peak current amplitude at angle gamma in degrees: gamma 0 puts everything into
        /// iq, and calcid takes the sine part.
        /// </summary>
        private double calciq(double iamp, double gamma)
        {
            return iamp * Math.Cos(gamma / 180.0 * Math.PI);
        }

        private double calcid(double iamp, double gamma)
        {
            return iamp * Math.Sin(gamma / 180.0 * Math.PI);
        }
    }
}
