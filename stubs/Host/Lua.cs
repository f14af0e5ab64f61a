// Runs the resource's Lua client script (Client/target.lua) with MoonSharp, as FiveM's Lua runtime would:
// AddEventHandler hears client events, `exports` reaches the exports of every resource. Lua tables reach C#
// as FiveM hands them: a list, or a dictionary that `dynamic` reads by member name.
using CitizenFX.Core;
using MoonSharp.Interpreter;
using System.Collections;
using System.Dynamic;

static class Lua
{
    static readonly Script script = new Script();
    static readonly Dictionary<string, List<Closure>> handlers = new();

    public static void Start(string file)
    {
        // Returns nothing to Lua here, while FiveM's AddEventHandler returns event data that
        // RemoveEventHandler accepts; these handlers are never removed.
        script.Globals["AddEventHandler"] = (Action<string, Closure>)((name, handler) =>
        {
            if (!handlers.ContainsKey(name)) handlers[name] = new List<Closure>();
            handlers[name].Add(handler);
        });
        script.Globals["CallExport"] = new CallbackFunction((context, args) =>
            ToLua(Runtime.CallExport(args[0].String, args[1].String, args.GetArray(2).Select(ToClr).ToArray())));
        script.DoString(@"exports = setmetatable({}, { __index = function(_, resource)
            return setmetatable({}, { __index = function(_, name)
                return function(_, ...) return CallExport(resource, name, ...) end
            end })
        end })");
        Runtime.ClientEventRaised = (name, args) =>
        {
            foreach (Closure handler in handlers.GetValueOrDefault(name) ?? new List<Closure>())
                handler.Call(args.Select(ToLua).ToArray());
        };
        script.DoString(File.ReadAllText(file));
    }

    public static DynValue Call(object function, params object[] args) => ((Closure)function).Call(args.Select(ToLua).ToArray());

    static DynValue ToLua(object value)
    {
        if (value is string || value is not IEnumerable) return DynValue.FromObject(script, value);
        var table = new Table(script);
        if (value is IDictionary<string, object> map)
            foreach (var pair in map) table.Set(pair.Key, ToLua(pair.Value));
        else
            foreach (object item in (IEnumerable)value) table.Append(ToLua(item));
        return DynValue.NewTable(table);
    }

    static object ToClr(DynValue value)
    {
        if (value.Type == DataType.Function) return value.Function;
        if (value.Type != DataType.Table) return value.ToObject();
        if (value.Table.Length > 0) return value.Table.Values.Select(ToClr).ToList();
        IDictionary<string, object> map = new ExpandoObject();
        foreach (var pair in value.Table.Pairs) map[pair.Key.String] = ToClr(pair.Value);
        return map;
    }
}
