// Does the host's part for one node at the command line, with the host stand-in from stubs/:
// creates the node on a store file, writes "Name=Value; ..." lines from standard input into its
// inputs and parameters, runs Execute() and prints the outputs. An empty line prints the outputs
// as the node's own timer has left them.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using evrelia.Logic.Beschattungsautomatik.Nodes;
using LogicModule.Host;
using LogicModule.ObjectModel;

NodeContext context = new NodeContext(args.Length > 0 ? args[0] : "Beschattungsautomatik.store");
Node node = new Node(context);
PrintOutputs();

string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim().Length > 0)
    {
        lock (context.SyncRoot)
        {
            foreach (string pair in line.Split(';'))
            {
                Write(pair);
            }
        }
        context.Execute(node);
    }
    PrintOutputs();
}

void Write(string pair)
{
    int split = pair.IndexOf('=');
    string name = (split < 0 ? pair : pair.Substring(0, split)).Trim();
    string text = split < 0 ? "" : pair.Substring(split + 1).Trim();
    PropertyInfo property = typeof(Node).GetProperty(name);
    if (property == null || (property.GetCustomAttribute<InputAttribute>() == null && property.GetCustomAttribute<ParameterAttribute>() == null))
    {
        Console.WriteLine($"unknown input: {name}");
        return;
    }
    object valueObject = property.GetValue(node);
    PropertyInfo value = valueObject.GetType().GetProperty("Value");
    object parsed = text;
    if (value.PropertyType == typeof(double))
    {
        parsed = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? number : null;
    }
    else if (value.PropertyType == typeof(bool))
    {
        parsed = bool.TryParse(text, out bool flag) ? flag : null;
    }
    try
    {
        if (parsed == null)
        {
            throw new FormatException();
        }
        value.SetValue(valueObject, parsed);
    }
    catch (Exception e) when (e is FormatException || e is TargetInvocationException)
    {
        Console.WriteLine($"unreadable value for {name}: {text}");
    }
}

void PrintOutputs()
{
    lock (context.SyncRoot)
    {
        foreach (PropertyInfo property in typeof(Node).GetProperties().Where(p => p.GetCustomAttribute<OutputAttribute>() != null).OrderBy(p => p.GetCustomAttribute<OutputAttribute>().DisplayOrder))
        {
            object valueObject = property.GetValue(node);
            object value = valueObject.GetType().GetProperty("Value").GetValue(valueObject);
            Console.WriteLine($"{property.Name}={(value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture))}");
        }
        Console.WriteLine();
    }
}
