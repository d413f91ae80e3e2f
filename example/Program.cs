/*
 * Runs the driver against the device stub on the bytes of the file named by the first argument,
 * and prints four values for each data event until Enter is pressed.
 */
using System;
using System.IO;
using Rensalia.Drivers;

class Program {
    static void Main(string[] args) {
        MCellDriver driver = new MCellDriver();
        Console.WriteLine("MCellDriver " + driver.DriverVersion);
        MCellDevice device = new MCellDevice();
        driver.DataChanged += delegate(object sender, MCellDriver.DataChangedEventArgs e) {
            Console.WriteLine(e.Data[0] + " " + e.Data[1] + " " + e.Data[2] + " " + e.Data[3]);
        };
        driver.ThreadStart(device);
        // The reading thread is already running, so it takes these bytes as the stub queues them.
        device.Send(File.ReadAllBytes(args[0]));

        Console.ReadLine();
        driver.ThreadStop();
        Console.WriteLine("sent to the device: " + device.Received.Replace("\r", "\\r"));
    }
}
