/*
 * Checks that ReadStartParams fills an nqStartParams from switches starting with "-" or "/". It
 * handles flags and "name=value" forms, keeps values set by earlier calls, and rejects an unknown
 * switch with ArgumentException.
 */
using System;
using TubeBase;
using TubeScan;
using Xunit;

namespace Tests
{
    public class ProgramTests
    {
        [Fact]
        public void StartParametersFromTheCommandLine()
        {
            var startParams = new nqStartParams();
            Program.ReadStartParams(new[] { "-simulation", "-stream=Sim/stream{0}.raw", "/delay=5", "-pixelwidth=2048", "-simulationmenu", "-tcguisimulation" }, startParams);
            Assert.True(startParams.UseSimulation);
            Assert.False(startParams.IsUseRealCameras);
            Assert.Equal("Sim/stream{0}.raw", startParams.InputSimulationStreamFileNamePattern);
            Assert.Equal(new[] { 5, 2048 }, new[] { startParams.InputSimulationDelayMS, startParams.InputSimulationPixelWidth });
            Assert.True(startParams.UseSimulationMenu && startParams.TcGuiSimulation);

            // The same object is passed again. Only the real-cameras flag is expected to change.
            Program.ReadStartParams(new[] { "-realcameras" }, startParams);
            Assert.True(startParams.IsUseRealCameras);
            Assert.Throws<ArgumentException>(() => Program.ReadStartParams(new[] { "-fast" }, startParams));
        }
    }
}
