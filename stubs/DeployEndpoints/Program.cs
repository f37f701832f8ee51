// Starts the DeployEndpoints stand-in: DeployEndpoints [prefix] [folder]
using System;
using System.Threading;

var prefix = args.Length > 0 ? args[0] : "http://localhost:8471/";
var folder = args.Length > 1 ? args[1] : "deploy-endpoints";
using var server = new DeployEndpoints.DeployEndpointsServer(prefix, folder);
Console.WriteLine($"Listening on {prefix}, storing into {System.IO.Path.GetFullPath(folder)}");
Thread.Sleep(Timeout.Infinite);
