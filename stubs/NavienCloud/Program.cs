// Runs the Navien cloud stand-in until it is stopped: NavienCloud <api url> <accounts file>
using System;
using System.Threading;
using NavienCloud;

string apiUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:18480/api/v2/";
string accountsFile = args.Length > 1 ? args[1] : System.IO.Path.Combine(AppContext.BaseDirectory, "accounts.json");
using var server = new NavienCloudServer(apiUrl, accountsFile);
server.Start();
Console.WriteLine($"Navien cloud stand-in listening on {apiUrl}");
Thread.Sleep(Timeout.Infinite);
