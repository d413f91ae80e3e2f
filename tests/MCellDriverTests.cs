/*
 * Checks the driver against the device stub. Each test queues device bytes, starts the reading
 * thread and waits for DataChanged events, then stops the thread before asserting on the recorded
 * values and on what the driver wrote. The constructor's handler copies each event into a locked
 * list, and WaitUntil polls that list or the thread state.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Rensalia.Drivers;
using Xunit;

public class MCellDriverTests {
    /// <summary>
    /// Each stream starts with these six bytes, and the first test expects them to raise no event.
    /// </summary>
    static readonly byte[] Header = { 0, 0, 0, 6, 0x4d, 0x43 };
    /// <summary>
    /// Expected to raise one event with 1, 2, 3 and 4, while Frame5678 gives 5 to 8.
    /// </summary>
    static readonly byte[] Frame1234 = { 0x01, 0x50, 0x02, 0x00, 0x03, 0x00, 0x04, 0x00 };
    static readonly byte[] Frame5678 = { 0x05, 0x50, 0x06, 0x00, 0x07, 0x00, 0x08, 0x00 };

    /// <summary>
    /// xUnit builds a new instance for each test, so no driver, device or event list is shared
    /// between tests.
    /// </summary>
    MCellDriver driver = new MCellDriver();
    MCellDevice device = new MCellDevice();
    List<int[]> events = new List<int[]>();

    public MCellDriverTests() {
        driver.DataChanged += delegate(object sender, MCellDriver.DataChangedEventArgs e) {
            lock (events) {
                // Stores a copy under the lock, because the test thread counts and reads the list
                // while events arrive.
                events.Add((int[])e.Data.Clone());
            }
        };
    }

    static void WaitUntil(Func<bool> condition) {
        DateTime deadline = DateTime.Now.AddSeconds(5);
        while (!condition()) {
            // Fails the test after five seconds of polling instead of hanging.
            Assert.True(DateTime.Now < deadline, "timed out");
            Thread.Sleep(10);
        }
    }

    int EventCount() {
        lock (events) {
            return events.Count;
        }
    }

    void Stop() {
        driver.ThreadStop();
        // Waits for the thread to end so the assertions see all it wrote and raised.
        WaitUntil(() => !driver.ThreadAlive());
    }

    [Fact]
    public void StreamSendsCommandSkipsHeaderAndRaisesEachFrame() {
        device.Send(Header);
        device.Send(Frame1234);
        device.Send(Frame5678);
        driver.ThreadStart(device);
        WaitUntil(() => EventCount() == 2);
        Stop();
        Assert.Equal("om4\r", device.Received);
        Assert.Equal(2, events.Count);
        Assert.Equal(new int[] { 1, 2, 3, 4 }, events[0]);
        Assert.Equal(new int[] { 5, 6, 7, 8 }, events[1]);
    }

    [Fact]
    public void StatusFramesGiveNoEventAndBytesOutOfStepAreSlidPast() {
        device.Send(Header);
        // Frames beginning with 0x7f are expected to raise no event.
        device.Send(new byte[] { 0x7f, 0xf2, 0, 0, 0xaa, 0xbb, 0xcc, 0xdd });
        device.Send(Frame1234);
        device.Send(new byte[] { 0x7f, 0xfb, 0, 0, 0x11, 0x22, 0x33, 0x44 });
        device.Send(Frame5678);
        // Three stray bytes put the stream out of step, and the expected events show the Frame1234
        // after them lost and the Frame5678 after that raised.
        device.Send(new byte[] { 0xaa, 0xbb, 0xcc });
        device.Send(Frame1234);
        device.Send(Frame5678);
        driver.ThreadStart(device);
        WaitUntil(() => EventCount() == 3);
        Stop();
        Assert.Equal(3, events.Count);
        Assert.Equal(new int[] { 1, 2, 3, 4 }, events[0]);
        Assert.Equal(new int[] { 5, 6, 7, 8 }, events[1]);
        Assert.Equal(new int[] { 5, 6, 7, 8 }, events[2]);
    }

    [Fact]
    public void StopEndsTheThreadWhileTheDeviceIsSilent() {
        driver.ThreadStart(device);
        Assert.True(driver.ThreadAlive());
        Stop();
    }

    [Fact]
    public void DeviceClosingTheLinkEndsTheThread() {
        device.Send(Header);
        device.Send(Frame1234);
        driver.ThreadStart(device);
        WaitUntil(() => EventCount() == 1);
        device.Close();
        WaitUntil(() => !driver.ThreadAlive());
    }

    [Fact]
    public void StartAgainAfterStopSendsCommandAndReadsNewFrames() {
        device.Send(Header);
        device.Send(Frame1234);
        driver.ThreadStart(device);
        WaitUntil(() => EventCount() == 1);
        Thread.Sleep(50);   // the thread now waits in a read
        driver.ThreadStop();
        // With no argument the same device is used again, and the driver is expected to write its
        // command a second time.
        driver.ThreadStart();
        device.Send(Header);
        device.Send(Frame5678);
        WaitUntil(() => EventCount() == 2);
        Stop();
        Assert.Equal("om4\rom4\r", device.Received);
        Assert.Equal(new int[] { 5, 6, 7, 8 }, events[1]);
    }
}
