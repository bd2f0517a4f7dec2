// Stand-in for the game's own code (assembly_valheim): pieces and their resources, the networked
// object data, the item and prefab databases and the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public Sprite m_icon;
    public string m_description = "";
    public int m_comfort;
    public bool m_groundOnly;
    public Requirement[] m_resources = new Requirement[0];

    // Each recoverable requirement is given back; the stacks are printed, as nothing drops here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        foreach (Requirement requirement in m_resources)
        {
            if (requirement.m_resItem == null || !requirement.m_recover || requirement.m_amount <= 0) continue;
            Console.WriteLine("Dropped " + requirement.m_amount + " " + requirement.m_resItem.gameObject.name);
        }
    }
}

public class ItemDrop : MonoBehaviour
{
}

public class WearNTear : MonoBehaviour
{
    public bool m_noSupportWear;
}

public class ZDO
{
    private readonly SortedDictionary<string, object> values = new SortedDictionary<string, object>(StringComparer.Ordinal);

    public void Set(string name, float value) { values[name] = value; }
    public void Set(string name, int value) { values[name] = value; }
    public void Set(string name, Vector3 value) { values[name] = value; }

    public int GetInt(string name, int defaultValue = 0)
    {
        object value;
        return values.TryGetValue(name, out value) && value is int ? (int)value : defaultValue;
    }

    public override string ToString()
    {
        var text = new StringBuilder();
        foreach (KeyValuePair<string, object> value in values)
            text.Append(text.Length == 0 ? "" : " ").Append(value.Key).Append('=').Append(Convert.ToString(value.Value, CultureInfo.InvariantCulture));
        return text.ToString();
    }
}

// Every object made here is new and owned by this machine, so its data is made when it wakes.
public class ZNetView : MonoBehaviour
{
    public bool m_syncInitialScale;
    private ZDO m_zdo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_zdo = new ZDO();
        if (m_syncInitialScale) m_zdo.Set("scale", transform.localScale);
    }

    public ZDO GetZDO() { return m_zdo; }
    /// <summary>
    /// IsOwner is true whenever a ZDO exists, whereas the game's ZNetView asks its ZDO which peer
    /// owns it.
    /// </summary>
    public bool IsOwner() { return m_zdo != null; }

    public void SetLocalScale(Vector3 scale)
    {
        transform.localScale = scale;
        if (m_zdo != null && m_syncInitialScale) m_zdo.Set("scale", scale);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (string item in new[] { "Stone", "Wood" })
        {
            GameObject prefab = new GameObject(item);
            prefab.SetActive(false);
            prefab.AddComponent<ItemDrop>();
            m_items.Add(prefab);
        }
    }

    /// <summary>
    /// This ObjectDB holds only the Stone and Wood prefabs made in Awake, so any other name gives
    /// null. The game's ObjectDB holds every item of the game.
    /// </summary>
    public GameObject GetItemPrefab(string name) { return m_items.Find(item => item.name == name); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (string name in new[] { "woodwall", "wood_floor" })
        {
            GameObject prefab = new GameObject(name);
            prefab.SetActive(false);
            prefab.AddComponent<Piece>();
            prefab.AddComponent<WearNTear>();
            m_prefabs.Add(prefab);
        }
    }

    /// <summary>
    /// Only woodwall and wood_floor exist here, each with nothing but a default Piece and
    /// WearNTear. The game's prefabs carry their own names, costs and models.
    /// </summary>
    public GameObject GetPrefab(string name) { return m_prefabs.Find(prefab => prefab.name == name); }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    private static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        internal readonly ConsoleEvent Action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Action = action;
            commands[command] = this;
        }
    }

    private void Awake() { InitTerminal(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        new ConsoleCommand("nocost", "No placement cost", delegate(ConsoleEventArgs args)
        {
            Player.m_localPlayer.ToggleNoPlacementCost();
            args.Context.AddString("No placement cost: " + Player.m_localPlayer.NoCostCheat());
        });
    }

    public void AddString(string text) { Console.WriteLine(text); }

    // A typed line runs the command its first word names.
    public void TryRunCommand(string text)
    {
        string[] args = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        ConsoleCommand command;
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0], out command)) command.Action(new ConsoleEventArgs { Args = args, Context = this });
        else AddString("Unknown command " + args[0]);
    }
}
