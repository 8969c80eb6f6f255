using System.Collections.Generic;
using Mapper;
using Xunit;

namespace Mapper.Tests
{
    public class MethodeTests
    {
        private static readonly List<double> x = new List<double> { 0.0, 10.0 };
        private static readonly List<double> y = new List<double> { 0.0, 4.0 };
        // Torque limit rising from 8 at speed 0 to 12 at speed 10, above the whole grid.
        private static readonly double[,] limit = { { 0.0, 10.0 }, { 8.0, 12.0 } };

        [Fact]
        public void bilinearIsExactOnALinearFunction()
        {
            // z = 1 + 2x + 3y at the corners.
            double[,] z = { { 1.0, 13.0 }, { 21.0, 33.0 } };

            Assert.Equal(1.0 + 2.0 * 2.5 + 3.0 * 1.0, Methode.BilinearInterpolation(x, y, z, 2.5, 1.0, limit), 9);
        }

        [Fact]
        public void bilinearSharesTheWeightOfANaNCorner()
        {
            double[,] z = { { double.NaN, 13.0 }, { 21.0, 33.0 } };
            // At (2.5, 1) the weights are 0.5625 for z[0,0], 0.1875 for z[1,0] and z[0,1], 0.0625
            // for z[1,1]; the NaN corner's 0.5625 goes in thirds to the other three.
            double expected = 21.0 * (0.1875 + 0.1875) + 13.0 * (0.1875 + 0.1875) + 33.0 * (0.0625 + 0.1875);

            Assert.Equal(expected, Methode.BilinearInterpolation(x, y, z, 2.5, 1.0, limit), 9);
        }

        [Fact]
        public void bilinearIsNaNOnOrAboveTheTorqueLimit()
        {
            double[,] z = { { 1.0, 13.0 }, { 21.0, 33.0 } };
            // The limit falls from 3 at speed 0 to 1 at speed 10, so it is 2 at speed 5.
            double[,] low = { { 0.0, 10.0 }, { 3.0, 1.0 } };

            Assert.False(double.IsNaN(Methode.BilinearInterpolation(x, y, z, 5.0, 1.9, low)));
            Assert.True(double.IsNaN(Methode.BilinearInterpolation(x, y, z, 5.0, 2.0, low)));
            Assert.True(double.IsNaN(Methode.BilinearInterpolation(x, y, z, 5.0, 3.0, low)));
        }

        [Fact]
        public void linspaceIncludesBothEndsAndGivesTheMidpointForOneStep()
        {
            Assert.Equal(new List<double> { 0.0, 5.0, 10.0 }, Methode.linspace(0.0, 10.0, 3));
            Assert.Equal(new List<double> { 5.0 }, Methode.linspace(0.0, 10.0, 1));
        }
    }
}
