// The library's start: plays the caller's part and runs each job in turn.
using System;
using BELVIVEL;

// Fewer than three arguments prints the usage line and returns before any static setting is
// changed.
if (args.Length < 3)
{
    Console.WriteLine("usage: dotnet run --project example -- API-URL MACHINE-NAME LICENCE-KEY [GLOBAL-IP]");
    return;
}
PLAMain.apiurl = args[0];
// The fourth argument is optional; without it PLAMain.globalIp keeps whatever value it already
// had.
if (args.Length > 3)
{
    PLAMain.globalIp = args[3];
}

Console.WriteLine("Licensing portal reachable: " + await LicenceValidator.CheckInternetConnectionAsync());
Console.WriteLine("Activation: " + await LicenceValidator.ValidateAndStoreLicenceAsync(args[1], args[2]));
// The list is null when the database cannot be opened, so the count shows "N/A" and the loop
// iterates an empty list instead of throwing.
var records = await LicenceValidator.GetAllLicenceRecordsAsync();
Console.WriteLine("Stored licences: " + (records == null ? "N/A" : records.Count.ToString()));
foreach (var record in records ?? new())
{
    Console.WriteLine("  " + record.IdentityName + " " + record.LicenceKey);
}
// An empty table gives null here and prints "none"; a database that cannot open gives the string
// "N/A".
Console.WriteLine("Licence key: " + (await LicenceValidator.GetLicenceKeyFromDbAsync() ?? "none"));
Console.WriteLine("Machine name: " + (await LicenceValidator.GetMachineKeyFromDbAsync() ?? "none"));
