/*
 * Exposes a fixed set of string properties whose getters each return their own identifier through
 * nameof, so every value is simply the member's name and no text is looked up, loaded or stored.
 */
namespace MelveVo.Plugin.Marketplace.Bol.Services;

/// <summary>
/// Texts used by the offer upload; each member returns its own name
/// </summary>
public static class BolResources
{
    /// <summary>
    /// Because each value comes from nameof, renaming a member also changes the string it returns,
    /// so anything that matches on these texts has to change with it.
    /// </summary>
    public static string Item_8de4 => nameof(Item_8de4);
    public static string Item_35b4 => nameof(Item_35b4);
    public static string Item_b03d => nameof(Item_b03d);
    public static string Item_c071 => nameof(Item_c071);
    public static string Item_f17b => nameof(Item_f17b);
    public static string Item_5109 => nameof(Item_5109);
    public static string Item_036f => nameof(Item_036f);
    public static string Item_757e => nameof(Item_757e);
    public static string Item_e8e6 => nameof(Item_e8e6);
    public static string Item_5162 => nameof(Item_5162);
    public static string Item_c4c9 => nameof(Item_c4c9);
    public static string Item_08ec => nameof(Item_08ec);
    public static string Item_7321 => nameof(Item_7321);
    public static string Item_67d0 => nameof(Item_67d0);
    public static string Item_28ad => nameof(Item_28ad);
    public static string Item_057e => nameof(Item_057e);
    public static string Item_c827 => nameof(Item_c827);
    public static string Item_69a1 => nameof(Item_69a1);
    public static string Item_0794 => nameof(Item_0794);
    public static string Item_17e3 => nameof(Item_17e3);
    public static string Item_4161 => nameof(Item_4161);
    public static string Item_3925 => nameof(Item_3925);
    public static string Item_7006 => nameof(Item_7006);
    public static string Item_f0fb => nameof(Item_f0fb);
    public static string Item_b2c7 => nameof(Item_b2c7);
    public static string Item_7a2f => nameof(Item_7a2f);
    public static string Item_dd11 => nameof(Item_dd11);
    public static string Item_b408 => nameof(Item_b408);
    public static string Item_5ee8 => nameof(Item_5ee8);
    public static string Item_2b19 => nameof(Item_2b19);
    public static string Item_5c9a => nameof(Item_5c9a);
}
