using System.Text.Json;

namespace CSharpParserDaemon.Tests;

/// <summary>
/// One element of the JSON that ParseProjects writes, its fields named by the model's MetaData.
/// </summary>
public sealed class ModelNode
{
    public string ClassName { get; }
    public Dictionary<string, JsonElement> Fields { get; } = new();
    public List<ModelNode> Children { get; } = [];
    public ModelNode Parent { get; }

    private ModelNode(JsonElement json, Dictionary<string, string[]> fieldNames, ModelNode parent)
    {
        ClassName = json.GetProperty("ClassName").GetString();
        Parent = parent;
        var names = fieldNames.GetValueOrDefault(ClassName, []);
        var index = 0;
        foreach (var value in json.GetProperty("Fields").EnumerateArray())
        {
            Fields[names[index++]] = value;
        }
        foreach (var child in json.GetProperty("Children").EnumerateArray())
        {
            Children.Add(new ModelNode(child, fieldNames, this));
        }
    }

    public static ModelNode Parse(string json)
    {
        var model = JsonDocument.Parse(json).RootElement;
        var fieldNames = model.GetProperty("MetaData").EnumerateArray().ToDictionary(
            metaData => metaData.GetProperty("MetaName").GetString(),
            metaData => metaData.GetProperty("FieldNames").EnumerateArray().Select(name => name.GetString()).ToArray());
        return new ModelNode(model.GetProperty("Root"), fieldNames, null);
    }

    /// <summary>A field's value as text; null for a null value or a field the class has not.</summary>
    public string this[string field] => Fields.TryGetValue(field, out var value) && value.ValueKind != JsonValueKind.Null ? value.ToString() : null;

    public IEnumerable<ModelNode> Descendants => Children.SelectMany(child => child.Descendants.Prepend(child));

    /// <summary>The single descendant with this name, or with this name and parent name.</summary>
    public ModelNode Find(string name, string parentName = null)
    {
        return Descendants.Single(node => node["Name"] == name && (parentName == null || node.Parent["Name"] == parentName));
    }

    /// <summary>
    /// Names the element within its enclosing types; a method adds its signature, as in
    /// "Circle..ctor(double):void".
    /// </summary>
    public string Label => (Parent["Id"] != null ? Parent.Label + "." : "") + this["Name"] + (ClassName == "Method" ? this["Type"] : "");

    /// <summary>Each dependency as "Kind target line".</summary>
    public List<string> Dependencies(ModelNode root)
    {
        return Fields["Dependencies"].EnumerateArray().Select(dependency =>
        {
            var fields = dependency.GetProperty("Fields");
            return $"{fields[1].GetString()} {Target(root, fields[0].GetInt32()).Label} {fields[2].GetInt32()}";
        }).ToList();
    }

    public static ModelNode Target(ModelNode root, int id)
    {
        return root.Descendants.Single(node => node["Id"] == id.ToString());
    }
}
