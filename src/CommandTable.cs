namespace DaltaZo;

/// <summary>
/// Every command of the program, in menu order, with the key that runs it.
/// </summary>
public sealed class CommandTable
{
    private readonly List<Command> _all = new();

    public IReadOnlyList<Command> All => _all;

    public Command Add(string id, string name, string category, string keys, Action run)
    {
        var c = new Command { Id = id, Name = name, Category = category, DefaultKeys = keys, Run = run };
        _all.Add(c);
        return c;
    }

    public void RemoveWhere(Func<Command, bool> match) => _all.RemoveAll(c => match(c));

    public Command? Get(string id) => _all.Find(c => c.Id == id);

    /// <summary>The command whose DefaultKeys ("Ctrl+Shift+P", "F3") give this key combination.</summary>
    public Command? ForKeys(Keys keys) => _all.Find(c => c.DefaultKeys.Length > 0 && ParseKeys(c.DefaultKeys) == keys);

    public static Keys ParseKeys(string text)
    {
        Keys k = Keys.None;
        foreach (var part in text.Split('+'))
        {
            k |= part switch
            {
                "Ctrl" => Keys.Control,
                "Shift" => Keys.Shift,
                "Alt" => Keys.Alt,
                "-" => Keys.OemMinus,
                ";" => Keys.Oemplus,
                "0" => Keys.D0,
                _ => (Keys)Enum.Parse(typeof(Keys), part),
            };
        }
        return k;
    }
}
