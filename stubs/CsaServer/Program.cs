// Stand-in for the CSA service: the command-line entry point.
using CsaServer;

await CsaServerApp.Create(args).RunAsync();
