// The control system's part, which is not here: creates the driver's classes, links the account
// and prints every event until Enter or the end of input.
// Usage: Navien.Start <api url> <user> <password>
using System;
using SOLNOTEC.Devices;
using SOLNOTEC.License;

if (args.Length < 3)
{
    Console.WriteLine("usage: Navien.Start <api url> <user> <password>");
    return 2;
}

using var debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECNavien).Assembly, "Navien", false);
debug.onException = (context, e) => Console.WriteLine($"debug switch: {context} {e.Message}");
debug.Start();
Console.WriteLine($"controller version: {SOLNOTECHomeVersion.version()}");

// The cloud and the broker are the stand-in on this machine.
SOLNOTECNavien.cApiUrl = args[0];
SOLNOTECNavien.cBroker = new Uri(args[0]).Host;
using var account = new SOLNOTECNavien();
account.setConsole(debug.Log);
account.onBegin = () => Console.WriteLine("link begins");
account.onEnd = () => Console.WriteLine("link ends");
account.onAdd = device => Console.WriteLine($"added: {device}");
account.onUpdate = device => Console.WriteLine($"updated: {device}");
account.onAlert = (heater, alert) => Console.WriteLine($"alert: {heater.Name} {alert}");
account.onError = message => Console.WriteLine($"error: {message}");
account.onInvalidLogin = () => Console.WriteLine("invalid login");
account.onException = (context, e) => Console.WriteLine($"exception: {context} {e.Message}");

Console.WriteLine($"linked: {account.Link(args[1], args[2])}");
foreach (NavienUnit unit in account.Units)
    Console.WriteLine($"unit: {unit.name} mac {unit.mac} deviceType {unit.deviceType} modelTypeCode {unit.modelTypeCode} homeSeq {unit.homeSeq} additionalValue {unit.additionalValue}");

Console.WriteLine("Press Enter to stop.");
Console.ReadLine();
return 0;
