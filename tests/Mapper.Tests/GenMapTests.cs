/*
 * Exercises GenMap's operating-point sweep. defaultMap gives every map the same machine values and
 * varies only the mode and grid size. Each test calls the setters, then calc, then reads results.
 * In getResult, a point with NaN torque has no chosen operating point and is skipped. The tests
 * compare two modes, check the constant current angle, stop a sweep from a second thread with
 * breakCalc, and compare two pole counts.
 */
using System;
using System.Threading;
using Mapper;
using Xunit;

namespace Mapper.Tests
{
    public class GenMapTests
    {
        /// <summary>
        /// Sets up GenMap as MainWindow.Button_Click does with the window's default values, the
        /// unit boxes already applied (mOhm, mH, mVs divided by 1000).
        /// </summary>
        private static GenMap defaultMap(GenMap.modus mod, int nsteps, int tsteps)
        {
            GenMap gen = new GenMap();
            gen.setNp((short)4);
            gen.setRphase(50 / 1000.0);
            gen.setLd(0.2 / 1000.0);
            gen.setLq(0.4 / 1000.0);
            gen.setPsipm(50 / 1000.0);
            gen.setTfric(0.1);
            gen.setNTfric(3000);
            gen.setPowerTfric(1);
            gen.setPfe(100);
            gen.setNPfe(3000);
            gen.setPowerPfe(1.5);
            gen.setImax(100);
            gen.setUmax(200);
            gen.setNmax(6000);
            gen.setModus(mod);
            // constGammaKeepsTheCurrentAngle expects this -30 on every chosen point.
            gen.setGammaModus(-30);
            gen.setNstep(nsteps);
            gen.setTstep(tsteps);
            return gen;
        }

        [Fact]
        public void maxEtaAndMinCurrentChooseWithinLimits()
        {
            GenMap eta = defaultMap(GenMap.modus.maxeta, 8, 6);
            GenMap cur = defaultMap(GenMap.modus.mincurrent, 8, 6);
            eta.calc();
            cur.calc();

            Assert.True(eta.isFinished());
            Assert.True(cur.isFinished());
            // The maps that MainWindow.plotMap shows.
            foreach (double[,] map in new[] { eta.getEtaInt(), eta.getCurrentInt(), eta.getPvInt(), eta.getGammaInt(), eta.getPowerInt(), eta.getVoltageInt() })
            {
                // Each interpolated map is the step count scaled by getInterfac, so 8 speed steps
                // give 8 * getInterfac rows and 6 torque steps give 6 * getInterfac columns.
                Assert.Equal(8 * eta.getInterfac(), map.GetLength(0));
                Assert.Equal(6 * eta.getInterfac(), map.GetLength(1));
            }
            int chosen = 0;
            for (int i = 0; i < 8; i++)
            {
                for (int j = 0; j < 6; j++)
                {
                    OneWorkpoint e = eta.getResult()[i][j];
                    OneWorkpoint c = cur.getResult()[i][j];
                    // Both modes must agree on which grid points have no chosen operating point.
                    Assert.Equal(double.IsNaN(e.getT()), double.IsNaN(c.getT()));
                    if (double.IsNaN(e.getT()))
                        continue;
                    chosen++;
                    foreach (OneWorkpoint p in new[] { e, c })
                    {
                        // These bounds are the setImax(100) and setUmax(200) values from
                        // defaultMap, checked for both modes.
                        Assert.True(p.getIg() <= 100.0);
                        Assert.True(p.getUll() <= 200.0);
                    }
                    // At every shared point, maxeta must reach at least the efficiency of
                    // mincurrent, and mincurrent must draw no more current than maxeta.
                    Assert.True(e.getEta() >= c.getEta());
                    Assert.True(c.getIg() <= e.getIg());
                }
            }
            // This stops the test from passing when every point was skipped as NaN.
            Assert.True(chosen > 0);
        }

        [Fact]
        public void constGammaKeepsTheCurrentAngle()
        {
            GenMap gen = defaultMap(GenMap.modus.constgamma, 8, 6);
            gen.calc();

            Assert.True(gen.isFinished());
            int chosen = 0;
            foreach (OneWorkpoint[] row in gen.getResult())
            {
                foreach (OneWorkpoint p in row)
                {
                    if (double.IsNaN(p.getT()))
                        continue;
                    chosen++;
                    // The comparison is to 6 decimal places.
                    Assert.Equal(-30.0, p.getGamma(), 6);
                }
            }
            Assert.True(chosen > 0);
        }

        [Fact]
        public void breakCalcEndsTheRunWithoutException()
        {
            // As MainWindow: calc on its own thread, then cancel_Click calls breakCalc.
            GenMap gen = defaultMap(GenMap.modus.maxeta, 50, 50);
            Exception error = null;
            Thread calc = new Thread(() =>
            {
                try
                {
                    gen.calc();
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            calc.Start();
            // The 200 ms pause gives the thread time to enter calc before the lists are read and
            // breakCalc is called.
            Thread.Sleep(200);
            // The lists are read while the sweep still runs, before they are interpolated.
            Assert.Equal(2, gen.getNlist().Length);
            Assert.Equal(2, gen.getTlist().Length);
            gen.breakCalc();
            calc.Join();

            // After the cancel, no exception escaped calc, and the map reports itself as neither
            // started nor finished.
            Assert.Null(error);
            Assert.False(gen.isStarted());
            Assert.False(gen.isFinished());
        }

        [Fact]
        public void oddPoleCountKeepsHalfAPolePair()
        {
            GenMap three = defaultMap(GenMap.modus.maxeta, 4, 4);
            GenMap six = defaultMap(GenMap.modus.maxeta, 4, 4);
            three.setNp((short)3);
            six.setNp((short)6);
            three.calc();
            six.calc();

            // With integer halving, 3 poles would give one pole pair, so getTmax would be a third
            // of the six-pole value rather than half; the check holds to 9 decimals.
            Assert.Equal(six.getTmax() / 2.0, three.getTmax(), 9);
        }
    }
}
