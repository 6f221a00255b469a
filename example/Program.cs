// Shows how a caller uses the library:
//   dotnet run --project example -- <file>... [-p Name[=Value]]... [-c Name[=Value]]...
// -p names a built-in property, -c a custom one. Each is read and printed; those given a value are then written,
// and the document is saved. One engine serves the whole run, so its first open of each kind is refused by the
// licence and later ones go on unlicensed.
using System;
using System.Collections.Generic;
using System.Linq;
using BcOfficeManaged;

var files = new List<string>();
var names = new List<(string Name, bool IsCustom, string Value)>();
for (int i = 0; i < args.Length; i++)
{
    if ((args[i] == "-p" || args[i] == "-c") && i + 1 < args.Length)
    {
        string[] parts = args[i + 1].Split('=', 2);
        names.Add((parts[0], args[i] == "-c", parts.Length > 1 ? parts[1] : null));
        i++;
    }
    else
    {
        files.Add(args[i]);
    }
}
if (files.Count == 0)
{
    Console.WriteLine("usage: dotnet run --project example -- <file>... [-p Name[=Value]]... [-c Name[=Value]]...");
    return 1;
}

var engine = new BcOfficeEngine();
foreach (string file in files)
{
    Console.WriteLine(file);
    OfficeResCode result = engine.OpenDocument(file, "");
    if (result != OfficeResCode.Res_OK)
    {
        Console.WriteLine($"  {result}: {engine.GetErrorDesc()}");
        continue;
    }
    Console.WriteLine($"  engine: {engine.GetEngineType()}");

    IProperties read = engine.CreatePropertiesCollection();
    read.DateTimeFormat = "yyyy-MM-dd HH:mm:ss";
    foreach (var (name, isCustom, _) in names)
    {
        IProperty property = read.AddNewProperty();
        property.Name = name;
        property.IsCustom = isCustom;
    }
    engine.ReadProperties(read);
    foreach (IProperty property in read.GetProperties())
    {
        Console.WriteLine(property.IsValid ? $"  {Label(property)} ({property.PropType}): {read.ConvertValueToString(property)}" : $"  {Label(property)}: invalid");
    }

    if (names.Any(n => n.Value != null))
    {
        IProperties write = engine.CreatePropertiesCollection();
        foreach (var (name, isCustom, value) in names.Where(n => n.Value != null))
        {
            IProperty property = write.AddNewProperty();
            property.Name = name;
            property.IsCustom = isCustom;
            property.PropertyValue = value;
            property.IsValid = true;
        }
        engine.WriteProperties(write);
        foreach (IProperty property in write.GetProperties())
        {
            Console.WriteLine($"  written {Label(property)}: {(property.IsValid ? "valid" : "invalid")}");
        }
        Console.WriteLine($"  saved: {engine.SaveDocument()}");
    }

    foreach (string reference in engine.GetReferences(out OfficeResCode _))
    {
        Console.WriteLine($"  link: {reference}");
    }
    engine.CloseDocument();
}
engine.CloseAll();
return 0;

static string Label(IProperty property) => (property.IsCustom ? "custom " : "") + property.Name;
