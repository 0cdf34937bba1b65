/*
 * One adjustable stat: Chinese and English labels, a getter for its per-player level dictionary in
 * StatsManager, and the PunManager call that raises it. Label picks the language from the current
 * locale on every read.
 */
using System;
using System.Collections.Generic;

namespace ArenaMode
{
    /// <summary>属性调整面板里的一行</summary>
    internal sealed class StatDef
    {
        internal StatDef(string zh, string en,
            Func<StatsManager, Dictionary<string, int>> dict,
            Func<PunManager, string, int, int> upgrade)
        {
            Zh = zh;
            En = en;
            Dict = dict;
            Upgrade = upgrade;
        }

        internal string Zh;
        internal string En;
        internal Func<StatsManager, Dictionary<string, int>> Dict;
        internal Func<PunManager, string, int, int> Upgrade;

        internal string Label => ModeState.UseChinese() ? Zh : En;
    }
}
