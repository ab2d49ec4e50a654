/*
 * Opens the sample solution and parses both of its projects once in a shared class fixture, then
 * checks the resulting model tree: where each element stands, its fields, its dependencies and its
 * metrics. ModelTests receives that fixture, looks elements up by name through ModelNode and
 * compares their fields or their "Kind target line" dependency strings with expected text.
 * Expected lines are either fixed numbers or found through LineOf in the sample's source files.
 */
namespace CSharpParserDaemon.Tests;

/// <summary>Opens the sample solution and parses both of its projects once, as a client does.</summary>
public sealed class ParsedSample
{
    /// <summary>
    /// Every reply line, from "Started" up to and including the line that ended the read.
    /// </summary>
    public List<string> Reply { get; }
    public ModelNode Root { get; }

    public ParsedSample()
    {
        using var daemon = new Daemon();
        daemon.ReadUntil(line => line == "Started");
        daemon.Send("OpenSolution", Daemon.Sample);
        daemon.ReadUntil(line => line == "" || line.StartsWith("Error"));
        daemon.Send("ParseProjects", "Core", "App", "");
        Reply = daemon.ReadUntil(line => line is "Finished" or "Cancelled" || line.StartsWith("Error"));
        daemon.Send("Quit");
        daemon.ReadUntil(line => line == "OK");
        // The model JSON is the single line after "ModelData"; if that line were missing, IndexOf
        // gives -1, the index becomes 0 and parsing "Started" throws.
        Root = ModelNode.Parse(Reply[Reply.IndexOf("ModelData") + 1]);
    }
}

/// <summary>
/// xUnit builds the ParsedSample fixture once for the class and passes it to each test instance.
/// </summary>
public class ModelTests(ParsedSample sample) : IClassFixture<ParsedSample>
{
    private readonly ModelNode _root = sample.Root;

    /// <summary>The 1-based line of the sample file that holds the text.</summary>
    private static int LineOf(string file, string text)
    {
        // FindIndex gives the first matching line, or -1 when none matches, which comes out as 0.
        return Array.FindIndex(File.ReadAllLines(Path.Combine(Path.GetDirectoryName(Daemon.Sample), file)), line => line.Contains(text)) + 1;
    }

    private string Describe(ModelNode node, params string[] fields)
    {
        // Gives "ClassName ParentClass:ParentName" followed by the field values; a null value
        // prints as nothing, which is why expected texts hold double spaces and a bare
        // "SourceFile:".
        return $"{node.ClassName} {node.Parent.ClassName}:{node.Parent["Name"]} " + string.Join(" ", fields.Select(field => node[field]));
    }

    [Fact]
    public void ParseProjects_replies_progress_then_one_line_of_model_data()
    {
        // Skip(1) passes "Started", TakeWhile stops at the first other line, and [10..] cuts the
        // ten characters of "Progress: ".
        var progress = sample.Reply.Skip(1).TakeWhile(line => line.StartsWith("Progress: ")).Select(line => int.Parse(line[10..])).ToList();
        Assert.Equal("Started", sample.Reply[0]);
        // Equal to its sorted copy means the percentages never go down.
        Assert.Equal(progress.Order(), progress);
        Assert.Equal(100, progress[^1]);
        // The model data line sits between these two, at Reply[^2].
        Assert.Equal(new[] { "ModelData", "Finished" }, new[] { sample.Reply[^3], sample.Reply[^1] });
        Assert.Equal(["App", "Core"], _root.Children.Select(module => module["ProjectName"]).Order());
        // Each module's first child must be its Assembly element.
        Assert.All(_root.Children, module => Assert.Equal("Assembly", module.Children[0].ClassName));
        Assert.Contains("Core", _root.Children.Single(module => module["Name"] == "App").Fields["DependsUpon"].EnumerateArray().Select(name => name.GetString()));
    }

    [Fact]
    public void Types_stand_under_their_file_or_enclosing_type_with_kind_namespace_and_type_parameters()
    {
        string[] fields = ["Kind", "Namespace", "TypeParameters", "Access", "LineNumber"];
        Assert.Equal("Type SourceFile: Class Sample.App  Public 6", Describe(_root.Find("Circle"), fields));
        Assert.Equal("Type SourceFile: Interface Sample.Core  Public 8", Describe(_root.Find("IDrawable"), fields));
        // A JSON array field prints as its raw text, hence ["T"].
        Assert.Equal("Type SourceFile: Class Sample.Core [\"T\"] Public 18", Describe(_root.Find("Box"), fields));
        // A nested type has no namespace of its own, so that field prints empty.
        Assert.Equal("Type Type:Box Class   Public 24", Describe(_root.Find("Lid"), fields));
        Assert.Equal("Type SourceFile: Enum Sample.Core  Public 34", Describe(_root.Find("Color"), fields));
        Assert.Equal("Type SourceFile: Record Sample.Core  Public 40", Describe(_root.Find("Point"), fields));
        Assert.Equal("Delegate SourceFile: Delegate Sample.Core  Public 42 (int):int", Describe(_root.Find("Transform"), [..fields, "Signature"]));
        Assert.Equal("Type SourceFile: Attribute Sample.Core  Public 44", Describe(_root.Find("MarkerAttribute"), fields));
        Assert.Equal("Type SourceFile: Class Sample.Core  Public 48", Describe(_root.Find("ShapeException"), fields));

        var counter = _root.Descendants.Where(node => node["Name"] == "Counter").ToList();
        // The partial type gives one element per file, and the second part's PreviousId points at
        // the first part's Id.
        Assert.Equal(["Counter.cs", "CounterChanges.cs"], counter.Select(part => part.Parent["LogicalPath"]));
        Assert.All(counter, part => Assert.Equal("True", part["IsPartial"]));
        Assert.Equal(counter[0]["Id"], counter[1]["PreviousId"]);
    }

    [Fact]
    public void Members_stand_under_their_type_with_kind_signature_and_line()
    {
        string[] fields = ["Kind", "Type", "LineNumber", "IsStatic"];
        Assert.Equal("TypedElement Type:Circle Field Sample.Core.Foo[] 8 False", Describe(_root.Find("_foos"), fields));
        Assert.Equal("TypedElement Type:Circle Event System.EventHandler 13 False", Describe(_root.Find("Moved"), fields));
        Assert.Equal("TypedElement Type:Circle Property double 30 False", Describe(_root.Find("Radius"), fields));
        // Radius must have no child elements, while Diameter below has its getter and setter as
        // children.
        Assert.Empty(_root.Find("Radius").Children);
        Assert.Equal("Indexer Type:Circle Indexer (int):int 38 False", Describe(_root.Find("Item"), fields));
        Assert.Equal("EnumMember Type:Color 37 True", Describe(_root.Find("Green"), "LineNumber", "IsStatic"));

        fields = ["MethodKind", "Type", "LineNumber", "IsStatic"];
        Assert.Equal("Method TypedElement:Diameter Getter ():double 34 False", Describe(_root.Find("get_Diameter"), fields));
        Assert.Equal("Method TypedElement:Diameter Setter (double):void 35 False", Describe(_root.Find("set_Diameter"), fields));
        Assert.Equal("Method Indexer:Item Getter (int):int 38 False", Describe(_root.Find("get_Item"), fields));
        Assert.Equal("Method Type:Circle StaticConstructor ():void 16 True", Describe(_root.Find(".cctor"), fields));
        // Both instance constructors, in declaration order, with signature and line.
        Assert.Equal(["():void 21", "(double):void 25"], _root.Descendants.Where(node => node["Name"] == ".ctor").Select(ctor => ctor["Type"] + " " + ctor["LineNumber"]));
        Assert.Equal("Method Type:Circle Operator (Sample.App.Circle;Sample.App.Circle):Sample.App.Circle 54 True", Describe(_root.Find("op_Addition"), fields));
        Assert.Equal("Method Type:Extensions Method (int):int 31 True", Describe(_root.Find("Twice"), fields));
    }

    [Fact]
    public void Protected_internal_and_private_protected_map_to_their_access()
    {
        Assert.Equal("ProtectedInternal", _root.Find("Shared")["Access"]);
        Assert.Equal("Protected", _root.Find("Family")["Access"]);
    }

    [Fact]
    public void Declarations_depend_on_the_types_of_the_other_project()
    {
        // Assert.Equal makes the order of the dependencies part of the check.
        Assert.Equal(["Extends Shape 6", "Implements IDrawable 6", "Attribute MarkerAttribute 5"], _root.Find("Circle").Dependencies(_root));
        Assert.Equal(["Uses Foo 8"], _root.Find("_foos").Dependencies(_root));
        Assert.Equal(["Uses Foo 9"], _root.Find("_list").Dependencies(_root));
    }

    [Fact]
    public void Calls_resolve_to_the_declared_definitions()
    {
        // The parent name narrows the search, since Find throws unless exactly one node matches.
        var draw = _root.Find("Draw", "Circle").Dependencies(_root);
        Assert.Contains($"Call Box.Put(T):void {LineOf("App/Circle.cs", "box.Put")}", draw);
        // Both calls are expected on the same line as "box.Put".
        Assert.Contains($"Call Extensions.Twice(int):int {LineOf("App/Circle.cs", "box.Put")}", draw);
        Assert.Contains($"Call Transform {LineOf("App/Circle.cs", "transform(2)")}", draw);
        Assert.Contains("Call Circle..ctor(double):void 21", _root.Descendants.First(node => node["Name"] == ".ctor").Dependencies(_root));

        // The part of a partial method with the body takes the calls.
        var call = _root.Find("Increment").Fields["Dependencies"][0].GetProperty("Fields");
        // Of the two OnChanged parts, the call must target the one with a StatementCount of 1,
        // which the line above says is the part with the body.
        Assert.Equal(_root.Descendants.Single(node => node["Name"] == "OnChanged" && node["StatementCount"] == "1")["Id"], call[0].ToString());
    }

    [Fact]
    public void Code_records_news_reads_writes_casts_and_uses()
    {
        var draw = _root.Find("Draw", "Circle").Dependencies(_root);
        Assert.Contains($"New Box {LineOf("App/Circle.cs", "new Box")}", draw);
        Assert.Contains($"Write Foo.X {LineOf("App/Circle.cs", "foo.X++")}", draw);
        Assert.Contains($"Write Circle.Radius {LineOf("App/Circle.cs", "Radius = foo.X")}", draw);
        Assert.Contains($"Read Foo.X {LineOf("App/Circle.cs", "Radius = foo.X")}", draw);
        Assert.Contains("New Circle..ctor():void 54", _root.Find("op_Addition").Dependencies(_root));
        // Exact equality: Check must have these three dependencies and no others.
        Assert.Equal(["Cast Shape 60", "Uses ShapeException 62", "Uses Point 64"], _root.Find("Check").Dependencies(_root));
    }

    [Fact]
    public void Object_initializer_records_its_writes_and_calls()
    {
        var line = LineOf("App/Circle.cs", "new Foo { X = Calc() }");
        // Skip(1) leaves out Branches' first dependency; the remaining three all come from the one
        // object initializer line.
        Assert.Equal([$"New Foo {line}", $"Write Foo.X {line}", $"Call Circle.Calc():int {line}"], _root.Find("Branches").Dependencies(_root).Skip(1));
    }

    [Fact]
    public void Metrics_follow_the_visitor_rules()
    {
        string[] counts = ["StatementCount", "CyclomaticComplexity", "ModifiedCyclomaticComplexity", "LogicalOperatorCount", "MaxIndentationDepth"];
        // if / else-if / else with a loop in the first branch, then a switch of two cases and a default.
        Assert.Equal("10 6 5 2 2", string.Join(" ", counts.Select(count => _root.Find("Grade")[count])));
        // Branches without braces count as statements and levels.
        Assert.Equal("7 4 4 0 2", string.Join(" ", counts.Select(count => _root.Find("Branches")[count])));
        // Shape's Area is expected to show -1 for every metric.
        Assert.Equal("-1 -1 -1 -1 -1", string.Join(" ", counts.Select(count => _root.Find("Area", "Shape")[count])));
    }
}
