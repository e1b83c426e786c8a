/*
 * Describes one tunable numeric setting: its lookup key, display group and label, help text,
 * default, allowed range and step.
 */
namespace Evvevan.WaveLab;

public sealed class Knob 
{ 
    public readonly string Key, Group, Name, Help; 
    public readonly float Default, Min, Max, Step; 
    public Knob(string group, string key, string name, float defaultValue, float min, float max, float step, string help) 
    { 
        Group = group; 
        Key = key;
        Name=name;
        Default=defaultValue;
        Min=min;
        Max=max;
        Step=step;
        Help=help; 
    } 
}
