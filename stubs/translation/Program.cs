// Runs the translation stand-in: dotnet run --project stubs/translation -- <port>
using System;
using NotDefteri.Stubs;

var port = args.Length > 0 ? int.Parse(args[0]) : 5123;
using var server = new TranslationStubServer(port);
Console.WriteLine("NOTDEFTERI_TRANSLATION_URL=" + server.BaseAddress);
Console.WriteLine("Enter ile kapat / Press Enter to stop.");
Console.ReadLine();
