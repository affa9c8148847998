using System;
using System.Collections.Generic;
using System.Linq;
using JALNENIA.Prohibited.Check.Models;

namespace JALNENIA.Prohibited.Check.Services
{
    internal static class KeywordChineseTranslator
    {
        public static KeywordTranslation Translate(ProductRecord product)
        {
            string original = product?.MatchedValue ?? string.Empty;
            if (string.IsNullOrWhiteSpace(original))
            {
                return new KeywordTranslation(original, "无命中内容");
            }
            if (string.Equals(product.RiskType, "ProhibitedCategory", StringComparison.Ordinal))
            {
                return new KeywordTranslation(original, "不适用（类目ID）");
            }
            // Text counts as Chinese only when every letter lies in the CJK ranges below; a mix
            // such as "锂电池 battery" falls through to the risk-type checks.
            if (original.Any(IsChinese) && !original.Any(c => char.IsLetter(c) && !IsChinese(c)))
            {
                return new KeywordTranslation(original, "原文为中文");
            }
            // Only keyword and platform-error hits carry words worth translating; every other risk
            // type is reported as not applicable.
            if (product.RiskType != "ProhibitedKeyword" && product.RiskType != "OzonProhibitedError")
            {
                return new KeywordTranslation(original, "不适用");
            }
            // The key is normalized the same way as the dictionary keys, so lookups match however
            // the detector spelled or cased the hit.
            string key = ProhibitedDetector.Normalize(original);
            if (!Translations.TryGetValue(key, out string translated))
            {
                return new KeywordTranslation(original, "待翻译");
            }
            // On a hit the returned text is the Chinese translation, not the original; every other
            // branch returns the original text unchanged.
            return new KeywordTranslation(translated, "离线词库译文");
        }

        /// <summary>
        /// Covers CJK Extension A, the Unified Ideographs block and Compatibility Ideographs;
        /// characters outside the Basic Multilingual Plane are never counted.
        /// </summary>
        private static bool IsChinese(char value)
        {
            return value >= 0x3400 && value <= 0x4DBF
                || value >= 0x4E00 && value <= 0x9FFF
                || value >= 0xF900 && value <= 0xFAFF;
        }

        /// <summary>
        /// Keys are normalized while the table is built. Two entries that normalize to the same key
        /// would make ToDictionary throw when the type first loads.
        /// </summary>
        private static readonly Dictionary<string, string> Translations = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "взрывчатка", "炸药" },
            { "детонатор", "雷管" },
            { "боеприпасы", "弹药" },
            { "огнестрельное оружие", "枪支" },
            { "пистолет", "手枪" },
            { "пулемет", "机枪" },
            { "дробовик", "霰弹枪" },
            { "огнемет", "火焰喷射器" },
            { "героин", "海洛因" },
            { "кокаин", "可卡因" },
            { "метамфетамин", "甲基苯丙胺" },
            { "радиоактивное вещество", "放射性物质" },
            { "цианид", "氰化物" },
            { "ртуть", "汞（水银）" },
            { "литиевая батарея", "锂电池" },
            { "аккумуляторная батарея", "蓄电池" },
            { "квадрокоптер", "四轴飞行器" },
            { "беспилотник", "无人机" },
            { "чехол для квадрокоптера", "四轴飞行器保护套" },
            { "сумка для квадрокоптера", "四轴飞行器收纳包" },
            { "электронная сигарета", "电子烟" },
            { "чехол для электронной сигареты", "电子烟保护套" },
            { "табачные изделия", "烟草制品" },
            { "рыболовная сеть", "渔网" },
            { "запрещены к продаже на площадке", "禁止在平台销售" },
            { "запрещен к продаже на площадке", "禁止在平台销售" }
        }.ToDictionary(
            t => ProhibitedDetector.Normalize(t.Key),
            t => t.Value,
            StringComparer.Ordinal);
    }

    internal sealed class KeywordTranslation
    {
        public KeywordTranslation(string text, string status)
        {
            Text = text;
            Status = status;
        }

        public string Text { get; }
        public string Status { get; }
    }
}
