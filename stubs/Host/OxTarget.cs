// Stand-in for the ox_target resource: addModel keeps the options per model; the host's `target LABEL` takes an
// option on the nearest registered prop when its canInteract allows it, and raises its event with { entity }.
using CitizenFX.Core;
using System.Dynamic;

class OxTarget : BaseScript
{
    readonly Dictionary<int, List<IDictionary<string, object>>> options = new();

    public OxTarget()
    {
        Exports.Add("addModel", new Action<List<object>, List<object>>(AddModel));
    }

    void AddModel(List<object> models, List<object> modelOptions)
    {
        var added = modelOptions.Cast<IDictionary<string, object>>().ToList();
        foreach (object model in models) options[Convert.ToInt32(model)] = added;
        Runtime.Print($"ox_target: {models.Count} models get the options " + string.Join(", ", added.Select(o => $"'{o["label"]}' -> {o["event"]}")));
    }

    public void Select(string label)
    {
        Prop prop = World.GetAllProps().Where(p => options.ContainsKey(p.Model.Hash))
            .OrderBy(p => (p.Position - Game.PlayerPed.Position).Length()).FirstOrDefault();
        var option = prop == null ? null : options[prop.Model.Hash].FirstOrDefault(o => (string)o["label"] == label);
        if (option == null || option.TryGetValue("canInteract", out var canInteract) && !Lua.Call(canInteract, prop.Handle).CastToBool())
        {
            Runtime.Print($"ox_target: '{label}' is not offered here");
            return;
        }
        IDictionary<string, object> data = new ExpandoObject();
        data["entity"] = prop.Handle;
        TriggerEvent((string)option["event"], data);
    }
}
