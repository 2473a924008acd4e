/*
 * Describes a ticket as a 0-based pack index plus the rarities it can draw. Pool filters that
 * pack's cards by rarity, and Draw picks one card from it at random. All holds one ticket that
 * draws SSR or BR cards from the first pack, and Get looks a ticket up by id, returning null when
 * none matches.
 */
using Melranex;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvlaRix
{
    /// <summary>チケットは何弾（パック）かを指す。中身はパックの100枚からレアリティで絞って1枚（そのまま所持）。</summary>
    public class TicketDef
    {
        public string Id, Name, Short;
        public int Pack;                     // 何弾か（0始まり→表示は+1）
        public string[] Rarities;            // このチケットで引けるレアリティ
        public static readonly List<TicketDef> All = new() { new() { Id = "ssr1", Name = "SSR第1弾チケット", Short = "SSR", Pack = 0,
            Rarities = new[] { "SSR", "BR" } } };

        /// <summary>何弾か（PackDef）。範囲外はnull。</summary>
        public PackDef PackDef => Pack < PackData.Packs.Count ? PackData.Packs[Pack] : null;

        /// <summary>引ける候補＝パックの100枚からレアリティで絞った札。</summary>
        public List<CardDef> Pool => PackDef?.Defs.Where(d => Rarities.Contains(d.Rarity)).ToList() ?? new();

        public static TicketDef Get(string id) => All.FirstOrDefault(t => t.Id == id);

        /// <summary>引ける候補から1枚をそのまま引く。</summary>
        public CardDef Draw(Random rnd)
        {
            var pool = Pool;
            // Pool is rebuilt on each call. rnd.Next(count) picks an index from 0 to count−1, and
            // an empty pool returns null.
            return pool.Count > 0 ? pool[rnd.Next(pool.Count)] : null;
        }
    }
}
