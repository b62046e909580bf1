// Stand-in for the devices PelreRex's MON and SCN tasks talk to over TCP (see DoorController.cs, PriceChecker.cs).
//   dotnet run --project stubs/TcpDevices -- door [port] [version]   a door controller on 127.0.0.1:port (27016);
//       each line typed is sent to the service (127.0.0.1:27015) as a door event
//   dotnet run --project stubs/TcpDevices -- pricecheck <host:port>  a price-check terminal; each line typed is a barcode
using TcpDevices;

if (args.Length > 0 && args[0] == "door")
{
    int port = args.Length > 1 ? int.Parse(args[1]) : 27016;
    using var controller = DoorController.Start(port, args.Length > 2 ? args[2] : "1.0", Console.WriteLine);
    Console.WriteLine($"door controller stand-in on 127.0.0.1:{port}; type a door event to send it to 127.0.0.1:27015");
    while (Console.ReadLine() is { } line)
    {
        try { Console.WriteLine("event sent, acknowledgment: " + DoorController.Visible(await DoorController.SendEventAsync(line))); }
        catch (Exception ex) { Console.WriteLine("event not sent: " + ex.Message); }
    }
}
else if (args.Length > 1 && args[0] == "pricecheck")
{
    var hostPort = args[1].Split(':');
    using var checker = await PriceChecker.ConnectAsync(hostPort[0], int.Parse(hostPort[1]));
    Console.WriteLine($"price-check terminal stand-in connected to {args[1]}; type a barcode");
    while (Console.ReadLine() is { } code)
    {
        var lines = await checker.ScanAsync(code);
        Console.WriteLine($"display: {string.Join(" / ", lines)}    (answer: {DoorController.Visible(checker.LastAnswer)})");
    }
}
else Console.WriteLine("usage: door [port] [version] | pricecheck <host:port>");
