/*
 * Drives recognition end to end, either on synthetic plate scenes played as image files at 10 fps
 * or on a scripted smart source, and checks what the kernel raises. The checks cover plate number
 * and direction, motion events, and reports of objects that cross with no plate. They also cover
 * blocking of a repeat, of a second channel in a group, of a blocked direction and of a standing
 * plate. Play subscribes to NumberRecognized before starting the kernel so that the first decision
 * cannot be missed. The tests wait for the expected events before asserting, and several stop the
 * kernel first so that no more events arrive.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using Dalledor.Imaging;
using Dalledor.Video;
using Recar2.Algorithms;
using Xunit;

namespace Recar2.Tests
{
    public class VideoRecognitionTests
    {
        [Fact]
        public void PlateMovingDownIsRecognizedOnce()
        {
            using (var kernel = TestKernel.Create(new TestProtectionService()))
            {
                var motions = new ConcurrentQueue<bool>();
                kernel.MotionDetected += (s, e) => motions.Enqueue(e.HaveMotion);
                var decisions = Play(kernel, kernel.VideoChannels[0], PlateScene.PlateMovingDown("A123BC77"), false);

                // One passage gives one decision, plus a motion start followed by a motion end.
                TestKernel.WaitFor(() => decisions.Count == 1 && motions.Count == 2);
                kernel.Stop();

                Assert.Equal(new[] { true, false }, motions);
                var decision = Assert.Single(decisions).Decision;
                Assert.Equal("A123BC77", decision.Plate.Number);
                Assert.Equal(MovementDirection.Down, decision.MovementDirection);
                Assert.False(decision.IsBlocked);
                // The decision keeps 6 to 8 frames, and its best frame keeps the full scene width
                // rather than a crop.
                Assert.InRange(decision.Frames.Count(), 6, 8);
                Assert.Equal(PlateScene.Width, Assert.IsType<FrameInfo>(decision.BestFrame).GrayMatrix.Width);
            }
        }

        [Fact]
        public void RepeatedPlateIsBlockedAsDuplicate()
        {
            using (var kernel = TestKernel.Create(new TestProtectionService()))
            {
                // The scene loops, so the same plate passes again and its second decision must be
                // blocked as a duplicate.
                var decisions = Play(kernel, kernel.VideoChannels[0], PlateScene.PlateMovingDown("A123BC77"), true);

                TestKernel.WaitFor(() => decisions.Count >= 2);
                kernel.Stop();

                // Only the first two decisions are compared, since looping may produce more before
                // Stop.
                Assert.Equal(new[] { false, true }, decisions.Take(2).Select(d => d.Decision.IsBlocked));
            }
        }

        [Fact]
        public void PlatePassingSecondChannelOfTheGroupIsBlocked()
        {
            using (var kernel = TestKernel.Create(new TestProtectionService()))
            {
                // Both channels join one group. Channel 1 sees the same plate after 10 blank
                // frames, so its decision comes second and is blocked as already seen in the
                // group.
                var group = kernel.VideoChannelGroups.Create();
                kernel.VideoChannels[0].Group = group;
                kernel.VideoChannels[1].Group = group;
                var decisions = new ConcurrentQueue<RecognizedEventArgs>();
                kernel.NumberRecognized += (s, e) => decisions.Enqueue(e);
                TestKernel.PlayImages(kernel.VideoChannels[0], TestKernel.WriteImages(PlateScene.PlateMovingDown("A123BC77")), 10, false);
                TestKernel.PlayImages(kernel.VideoChannels[1], TestKernel.WriteImages(PlateScene.Blank(10).Concat(PlateScene.PlateMovingDown("A123BC77"))), 10, false);
                kernel.Initialize();
                kernel.Start();

                TestKernel.WaitFor(() => decisions.Count == 2);
                kernel.Stop();

                Assert.Equal(new[] { 0, 1 }, decisions.Select(d => d.Channel.Id));
                Assert.Equal(new[] { false, true }, decisions.Select(d => d.Decision.IsBlocked));
            }
        }

        [Fact]
        public void DownMovingPlateIsBlockedWhenDownIsBlocked()
        {
            using (var kernel = TestKernel.Create(new TestProtectionService()))
            {
                // The down-moving plate is still reported, only marked as blocked.
                kernel.VideoChannels[0].ProcessUnitConfiguration.BlockDown.Value = true;
                var decisions = Play(kernel, kernel.VideoChannels[0], PlateScene.PlateMovingDown("A123BC77"), false);

                TestKernel.WaitFor(() => decisions.Count == 1);
                kernel.Stop();

                Assert.True(decisions.Single().Decision.IsBlocked);
            }
        }

        [Fact]
        public void ExternalMotionDrivesRecognitionAndStandingPlateIsFrozen()
        {
            using (var kernel = TestKernel.Create(new TestProtectionService()))
            {
                var channel = kernel.VideoChannels[0];
                // From here motion is expected only from SetMotionState; the empty queue after the
                // first half-second checks that.
                channel.ProcessUnitConfiguration.MotionDetectMethod.Value = MotionDetectMethod.ExternalPlugin;
                channel.ProcessUnitConfiguration.DecisionKeepTimeout.Value = TimeSpan.Zero;
                channel.ProcessUnitConfiguration.FrozenBlockEnabled.Value = true;
                var motions = new ConcurrentQueue<bool>();
                kernel.MotionDetected += (s, e) => motions.Enqueue(e.HaveMotion);
                // Plate and background alternate while looping, so the plate keeps appearing at
                // the same place.
                var flickering = new[] { PlateScene.WithPlate("A123BC77", 80, 100), PlateScene.Background() };
                var decisions = Play(kernel, channel, flickering, true);

                Thread.Sleep(500);
                Assert.Empty(motions);
                // Each pass opens motion, holds it for half a second, closes it, then waits for
                // one more decision. The second decision is expected to be blocked because the
                // plate has not moved.
                for (var pass = 1; pass <= 2; pass++)
                {
                    channel.SetMotionState(true);
                    Thread.Sleep(500);
                    channel.SetMotionState(false);
                    TestKernel.WaitFor(() => decisions.Count == pass);
                }
                kernel.Stop();

                Assert.Equal(new[] { true, false, true, false }, motions);
                Assert.Equal(new[] { false, true }, decisions.Select(d => d.Decision.IsBlocked));
            }
        }

        [Fact]
        public void SmartSourceDecisionsPassTheBlockersAndReachTheSource()
        {
            using (var kernel = TestKernel.Create(new TestProtectionService()))
            {
                var decisions = new ConcurrentQueue<RecognizedEventArgs>();
                kernel.NumberRecognized += (s, e) => decisions.Enqueue(e);
                kernel.Initialize();
                var source = new SmartSource();
                kernel.VideoChannels[0].SetVideoSource(kernel.VideoManager.DefaultVideoSource, source);
                // Read after Initialize; the plate is built on the RU_N01_a000aa00 stencil of the
                // ru model.
                var stencil = kernel.ModelsSettings.Models["ru"].Stencils["RU_N01_a000aa00"].Stencil;

                // The same plate is sent twice, yet only one decision is expected to be raised and
                // handed back to the source, and it must be the same instance.
                for (var i = 0; i < 2; i++)
                    source.Recognize(new Decision(new Plate("A123BC77", stencil, 0.9), DateTime.Now, MovementDirection.Up,
                        new Rectangle(10, 10, 120, 20), null, null));
                TestKernel.WaitFor(() => decisions.Count == 1 && source.Received.Count == 1);
                // Gives a late second decision time to show up before the single-item checks.
                Thread.Sleep(300);

                Assert.Single(decisions);
                Assert.Same(decisions.Single().Decision, source.Received.Single());
            }
        }

        [Fact]
        public void ObjectCrossingWithoutPlateIsReportedAsUnknown()
        {
            // A threshold of 1 is expected to reject the object, so the detector keeps no frame.
            var strictDetector = new CarDetector { IsEnabled = true, ClassificationThreshold = 1 };
            strictDetector.Detect(PlateScene.WithObject(60));
            Assert.Null(strictDetector.FrameInfo.GrayMatrix);

            using (var kernel = TestKernel.Create(new TestProtectionService()))
            {
                var channel = kernel.VideoChannels[0];
                // With the car detector on, an object that crosses without a plate is expected to
                // raise UnknownObjectDetected.
                channel.ProcessUnit.Algorithms.CarDetector.IsEnabled = true;
                var unknown = new ConcurrentQueue<UnknownObjectDetectedArgs>();
                kernel.UnknownObjectDetected += (s, e) => unknown.Enqueue(e);
                var decisions = Play(kernel, channel, ObjectCrossing(null), false);

                TestKernel.WaitFor(() => unknown.Count == 1);
                kernel.Stop();

                var args = unknown.Single();
                Assert.Same(channel, args.Camera);
                Assert.Equal(PlateScene.Width, Assert.Single(args.Frames).GrayMatrix.Width);
                // The report carries this channel, one full-width frame, and a detection time
                // earlier than the loss time, while no decision is raised.
                Assert.True(args.Detected < args.Lost);
                Assert.Empty(decisions);
            }
        }

        [Fact]
        public void ObjectCrossingWithPlateIsNotUnknown()
        {
            using (var kernel = TestKernel.Create(new TestProtectionService()))
            {
                var channel = kernel.VideoChannels[0];
                channel.ProcessUnit.Algorithms.CarDetector.IsEnabled = true;
                var unknown = 0;
                kernel.UnknownObjectDetected += (s, e) => Interlocked.Increment(ref unknown);
                var decisions = Play(kernel, channel, ObjectCrossing("A123BC77"), false);

                TestKernel.WaitFor(() => decisions.Count == 1);
                // Leaves time after the decision for any unknown-object report, which must not
                // come.
                Thread.Sleep(2500);
                kernel.Stop();

                Assert.Equal("A123BC77", decisions.Single().Decision.Plate.Number);
                Assert.Equal(0, unknown);
            }
        }

        [Fact]
        public void BestFrameOfDecisionCarriesTheTimestamp()
        {
            Utils.ShowDateWithCam = true;
            try
            {
                using (var kernel = TestKernel.Create(new TestProtectionService()))
                {
                    var decisions = Play(kernel, kernel.VideoChannels[0], PlateScene.PlateMovingDown("A123BC77"), false);

                    TestKernel.WaitFor(() => decisions.Count == 1);
                    kernel.Stop();

                    var best = ((FrameInfo)decisions.Single().Decision.BestFrame).GrayMatrix;
                    // Rows 6 to 19 and columns 250 to 309 of the best frame must hold some value
                    // other than 100.
                    Assert.Contains(Enumerable.Range(6, 14).SelectMany(y => Enumerable.Range(250, 60).Select(x => best.Data[y * best.Width + x])), v => v != 100);
                }
            }
            finally
            {
                Utils.ShowDateWithCam = false;
            }
        }

        private static IEnumerable<Matrix> ObjectCrossing(string plate)
        {
            // Three blank frames, then the object at offsets 0 to 120 in steps of 20, then 25
            // blank frames so that the object is lost. A null plate draws the object without one.
            return PlateScene.Blank(3).Concat(Enumerable.Range(0, 7).Select(i => PlateScene.WithObject(20 * i, plate))).Concat(PlateScene.Blank(25));
        }

        private static ConcurrentQueue<RecognizedEventArgs> Play(Kernel kernel, VideoChannel channel, IEnumerable<Matrix> frames, bool loop)
        {
            var decisions = new ConcurrentQueue<RecognizedEventArgs>();
            // Subscribed before Initialize and Start so that the first decision is not missed.
            kernel.NumberRecognized += (s, e) => decisions.Enqueue(e);
            TestKernel.PlayImages(channel, TestKernel.WriteImages(frames), 10, loop);
            kernel.Initialize();
            kernel.Start();
            return decisions;
        }

        /// <summary>
        /// Acts as a camera that recognises plates itself. Recognize raises its decision event with
        /// the decision's timestamp, and ProcessDecison records the decisions the kernel hands
        /// back. Its lifecycle methods do nothing and State reports Playing.
        /// </summary>
        private sealed class SmartSource : IVideoSource, ISmartVideoSource, IVSDecisionReceiver
        {
            public readonly ConcurrentQueue<Decision> Received = new ConcurrentQueue<Decision>();

            public event EventHandler<RecognizedEventArgsVS> NumberRecognized;

            public event EventHandler<VideoFrameEventArgs> FrameReceived;

            public VideoSourceState State => VideoSourceState.Playing;

            public void Recognize(Decision decision) => NumberRecognized?.Invoke(this, new RecognizedEventArgsVS(decision, decision.TimeStamp));

            public void ProcessDecison(Decision d) => Received.Enqueue(d);

            public void Open()
            {
            }

            public void Close()
            {
            }

            public void Start()
            {
            }

            public void Stop()
            {
            }
        }
    }
}
