// Stand-in for the DORVARIX web service, which cannot be had here: a small program on 127.0.0.1
// serving the endpoints that the clients of 002 and 003 call. Sign-in is a plain stand-in, the
// entitlement endpoint stands in for a licence server and always refuses, and the catalogue,
// projects, push, pull and telemetry work on the files under data/ and the --state folder.
//   dotnet run --project stubs/DorvarixService -- --urls http://127.0.0.1:PORT
//     [--catalog-public-key <pem path>] [--state <dir>] [--data <dir>]
DorvarixService.ServiceApp.Build(args).Run();
