using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace WechatSourceCapture.Tests
{
    public class CaptureProgramTests
    {
        private const string FlvUrl = "https://pull.wxlive.example.com/live/12345_abcdef.flv?txTime=6A000000&txSecret=a";

        private sealed class StepClock : ICaptureClock
        {
            public long Now;

            public long ElapsedMilliseconds { get { return Now++; } }
        }

        [Fact]
        public void CaptureFindsTheStreamAndNameInTheWechatStandInsChild()
        {
            string page = Path.GetTempFileName();
            File.WriteAllText(page, "{\"nickname\":\"测试主播\",\"flvUrl\":\"" + FlvUrl.Replace("/", "\\/")
                + "\",\"hlsUrl\":\"https://pull.wxlive.example.com/live/12345_abcdef.m3u8\"}");
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/wechat-standin.sh");
            ProcessStartInfo start = new ProcessStartInfo("bash", "\"" + script + "\" \"" + page + "\"");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process standIn = Process.Start(start))
            {
                try
                {
                    int child = int.Parse(standIn.StandardOutput.ReadLine());
                    CaptureOptions options = new CaptureOptions();
                    options.TargetPid = standIn.Id;
                    options.TimeoutMilliseconds = 15000;

                    CaptureResult result = CaptureProgram.Capture(options);

                    Assert.True(result.Success, result.Message);
                    Assert.Equal(FlvUrl, result.BestUrl);
                    Assert.Equal(child, result.Pid);
                    Assert.Equal("12345_abcdef", result.Identity);
                    Assert.Equal("测试主播", result.DisplayName);
                }
                finally
                {
                    Process.Start("kill", standIn.Id.ToString()).WaitForExit();
                    File.Delete(page);
                }
            }
        }

        [Fact]
        public void ScanLoopTimesOutOnceTheClockReachesTheTimeout()
        {
            StepClock clock = new StepClock();
            clock.Now = 99;

            CandidateScanLoopResult result = CaptureProgram.RunCandidateScanLoop(new List<CaptureProcessInfo>(), clock, 100, new Dictionary<string, int>());

            Assert.True(result.TimedOut);
            Assert.False(result.Found);
            Assert.Equal(101, clock.Now);
        }

        [Fact]
        public void CaptureOfAPidThatIsNotRunningFails()
        {
            CaptureOptions options = new CaptureOptions();
            options.TargetPid = int.MaxValue;

            CaptureResult result = CaptureProgram.Capture(options);

            Assert.Equal("PROCESS_NOT_FOUND", result.Code);
            Assert.True(File.Exists(result.LogPath));
        }
    }
}
