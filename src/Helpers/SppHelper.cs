/*
 * Holds regular-expression tables and parsers for the uidSpp code of CRS_sap_spp items. Two static
 * dictionaries map four-digit string keys to arrays of patterns whose named groups ln, cn and wn
 * pull pieces out of free text. One table has patterns with cn and the other has patterns without
 * it. The helpers read uidSpp by position: IsOldSppElement and IsNewSppElement choose a layout by
 * whether index 6 or index 7 holds a '.', and GetDrillTypeFromSpp and КодИнвестПроекта then cut a
 * fixed segment and parse it as an integer. The only shared state is the read-only tables, which
 * are built once when the class is first used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Crs.Db;
using Newtonsoft.Json.Linq;
using NLog;

namespace crs.Helpers {
    public static class SppHelper {
        /// <summary>
        /// Every pattern below uses these options. IgnoreCase makes "Куст" match "куст", Singleline
        /// lets '.' cross line breaks, casing is culture-invariant, and Compiled's build cost is
        /// paid once when the static tables initialise.
        /// </summary>
        internal const RegexOptions RegexOptions = System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                                                   System.Text.RegularExpressions.RegexOptions.Compiled |
                                                   System.Text.RegularExpressions.RegexOptions.Singleline |
                                                   System.Text.RegularExpressions.RegexOptions.CultureInvariant;

        /// <summary>
        /// Every pattern here defines wn, and almost all also define ln and cn. The exception is
        /// under "1000" and captures only wn, so for its matches Groups["ln"] and Groups["cn"]
        /// report Success false. The third "1000" pattern has no ^ anchor, so it can match partway
        /// through the text.
        /// </summary>
        public static readonly Dictionary<string, Regex[]> DefaultWithClusterMap = new Dictionary<string, Regex[]> {
            {
                "1020", new[] {
                    new Regex("^(?<ln>.+нее|.+кое|.+ное)\\s+Куст\\s+(?<cn>\\d+\\w*|\\d+\\w*\\.\\d+)\\s+(.+)?сква\\w+\\s+(?<wn>\\d+\\w*)",
                        RegexOptions),
                    new Regex("^(?<ln>([\\w-]+)_|\\.|-)(?<cn>\\d+\\w*)(_|\\.|-)(?<wn>\\d+\\w*)\\s+.*", RegexOptions),
                }
            },
            {
                "1010", new[] {
                    new Regex(
                        "^Рек.*?скв.*?(?<wn>\\d+\\w*\\s*(\\w{0,3}))\\s+(куст|к\\.)\\s+(?<cn>\\d+\\w*)\\s+(?<ln>[\\w-]+)(\\s+(м/р|м\\\\р))?",
                        RegexOptions), new Regex("^куст\\s+(?<cn>\\d+\\w*)\\s+.*?скв(\\.)*\\s*(?<wn>\\d+\\w*\\s*(\\w{0,3}))\\s+(?<ln>[\\w-]+)(\\s+(м/р|м\\\\р))?",
                        RegexOptions),
                    new Regex(
                        "^Рек.*?(куст|к\\.)\\s*(?<cn>\\d+\\w*)\\s+скв.*?(?<wn>\\d+\\w*\\s*(\\w{0,3}))\\s+\\s*(?<ln>[\\w-]+)(\\s+(м/р|м\\\\р))?",
                        RegexOptions),
                    new Regex(
                        "^Рек.*?скв.*?(?<wn>\\d+(\\w*|-)\\s*(\\w{0,3}))\\s+(куст|к\\.|к)\\s*(?<cn>\\d+\\w*)\\s+(?<ln>[\\w-]+)(\\s+(м/р|м\\\\р))?",
                        RegexOptions),
                }
            },
            {
                "1160", new[] {
                    new Regex("^Рек-я скв(\\.)*\\s*(?<wn>\\d+\\w*)\\s+к(\\.)*\\s+(?<cn>\\d+\\w*)\\s+(?<ln>.+)\\s+м/р",
                        RegexOptions), new Regex("^куст.*?(?<cn>\\d+\\w*).*?(c|с)кв.*?(?<wn>\\d+(\\w*|-)\\s*(\\w{0,3}))\\s+(?<ln>[\\w\\.-]+)(\\s+(м/р|м\\\\р))?", RegexOptions),
                    new Regex("^Рек.*?скв.*?(?<wn>\\d+(\\w*|-)\\s*(\\w{0,3}))\\s+(куст|к\\.|к)\\s*(?<cn>\\d+\\w*)\\s+(?<ln>[\\w\\.-]+)(\\s+(м/р|м\\\\р))?", RegexOptions),
                    new Regex("^скв.*?(?<wn>\\d+(\\w*|-)\\s*(\\w{0,3}))\\s+(куст|к\\.|к)\\s*(?<cn>\\d+\\w*)\\s+(?<ln>[\\w\\.-]+)(\\s+(м/р|м\\\\р))?", RegexOptions),
                    new Regex("(?<ln>^[\\w\\.-]+).*?(куст|к\\.|к)\\s*(?<cn>\\d+\\w*)\\s*скв\\.?\\s*(?<wn>\\d+(\\w*|-)\\s*(\\w{0,3}))", RegexOptions),
                }
            },
            {
                "1240", new[] {
                    new Regex(
                        @"^(?<ln>.+кое)\s+.+скв(\.)*\s*(?<wn>.+\d+\w*)\s+.*?к(\.|\s+|уст\s*)*(?<cn>\d+\w*|\d+\w*\.\d+\w*)", RegexOptions),
                }
            },
            {
                "1030", new[] {
                    new Regex("^КВ\\.Восток\\.(?<ln>\\w+)\\.ИПЭБК(?<cn>\\d+\\w*)\\..*?.скв(?<wn>\\d+\\w*)", RegexOptions),
                    new Regex("^КВ\\.Восток\\.(?<ln>\\w+)\\s+.+ЭБ\\s+К(?<cn>\\d+\\w*)\\s+скв(?<wn>\\d+\\w*)", RegexOptions),
                    new Regex("^КВ\\.Восток\\.(?<ln>\\w+)\\..+\\.К(?<cn>\\d+\\w*).скв(?<wn>\\d+\\w*)", RegexOptions),
                    new Regex("^КВ\\.Восток\\.(?<ln>[\\w-]+)(\\.|\\s).*?(?<cn>\\d+)куст.+скв(\\.)*(?<wn>\\d+\\w*)", RegexOptions),
                    new Regex("^(К)*В\\.Восток\\.(?<ln>\\w+)\\..+(\\.|_)(К|Куст|К-)(?<cn>\\d+\\w*)(\\.|_)ЭБ(\\.|_)*скв(\\.)*(?<wn>\\d+\\w*)", RegexOptions),
                    new Regex("^КВ\\.Восток\\.(?<ln>\\w+)\\.К\\w*(?<cn>\\d+\\w*).+скв(\\.)*(?<wn>\\d+\\w*)", RegexOptions),
                    new Regex("^(?<ln>[\\w-]+)\\..+\\.к\\.(?<cn>\\d+\\w*)\\.скв(\\.)*(?<wn>\\d+\\w*)", RegexOptions),
                    new Regex("^КВ\\.Восток\\.(?<ln>[\\w\\.-]+)\\.ИП\\.\\d+\\.Бурение\\s*(?<cn>\\d+)\\s*(куст|к\\.|к).*?скв\\.?(?<wn>\\d+)", RegexOptions),
                }
            },
            {
                "1000", new[] {
                    new Regex("^Куст\\s?(?<cn>\\d+\\w*)\\s+скв(\\.)?\\s+(?<wn>\\d+\\w*)\\s+(?<ln>[\\w-]+кое)\\s+(м/р)?",
                        RegexOptions),
                    new Regex(@"^Рек[\w-\s]+\s+скв(\.)?\s?(?<wn>\d+\w*)\s+куст\s?(?<cn>\d+\w*)\s+(?<ln>[\w-]+кое)\s+(м/р)?",
                        RegexOptions),
                    new Regex("Рек[\\w-\\s\\d]+(\\.)?\\s*скв(\\.)?\\s?(?<wn>\\d+\\w*)\\s+куст\\s?(?<cn>\\d+\\w*)\\s+(?<ln>[\\w-]+кое)\\s+(м/р)?",
                        RegexOptions),
                    new Regex("^(?<ln>[\\w-]+кое)\\s+куст\\s?(?<cn>\\d+\\w*)\\s+скв.*?(?<wn>\\d+\\w*)", RegexOptions),
                    new Regex("^ОУ\\.ГПН\\.(?<ln>[\\w-]+кое)\\..+.К(?<cn>\\d+\\w*)\\.скв(\\.)?\\s?(?<wn>\\d+\\w*)", RegexOptions),
                    new Regex(@"^Скв(\.)?(№)?(?<wn>\d+\w*) Беличья площадь Воргенского ЛУ", RegexOptions),
                    new Regex("^ЭБ\\.ГПН\\.(?<ln>[\\w-]+)\\..+\\s*куст\\s?(?<cn>\\d+\\w*)\\s+скв(\\.)*\\s*(?<wn>\\d+\\w*)",
                        RegexOptions),
                }
            },
        };

        /// <summary>
        /// Every pattern here defines only ln and wn. This table has "1190" and "1260", which hold
        /// the same pattern, and it has no "1000". Where (?&lt;ln&gt;.+) is followed by an optional
        /// м/р group, the greedy .+ takes the rest of the text, so a trailing " м/р" stays inside
        /// ln.
        /// </summary>
        public static readonly Dictionary<string, Regex[]> DefaultWoClusterMap = new Dictionary<string, Regex[]> {
            {
                "1020", new[] {
                    new Regex(
                        "^(?<ln>.+нее|.+кое|.+ний|.+ное|ЮКМ)\\s+(.+)?скв(\\s|\\.|\\w+)\\s+(?<wn>(№)*\\d+\\w*)",
                        RegexOptions),
                }
            },
            {
                "1160", new[] {
                    new Regex("^Рек-я скв(\\.)*\\s*(?<wn>\\d+\\w*)\\s+(?<ln>.+)\\s+м/р", RegexOptions),
                    new Regex("^cкв.*?(?<wn>\\d+\\w*\\s*(\\w{0,3}))\\s+(?<ln>.+)(\\s+(м/р|м\\\\р))?", RegexOptions),
                    new Regex("^скв.*?(?<wn>\\d+\\w*\\s*(\\w{0,3}))\\s+(?<ln>.+)(\\s+(м/р|м\\\\р))?", RegexOptions),
                    new Regex("^Рек(\\.)?.*?скв(\\.)*\\s*(?<wn>\\d+\\w*\\s*(\\w{0,3}))\\s+(?<ln>.+)(\\s+(м/р|м\\\\р))?",
                        RegexOptions),
                }
            },
            {
                "1010", new[] {
                    new Regex("^скв(\\.|.*?)\\s+(?<wn>\\d+\\w*)(\\s+|\\.)(?<ln>.*?(нее|кой))(\\s+(м/р|м\\\\р))?",
                        RegexOptions),
                    new Regex("^Развед(\\.)?.*?скв(\\.)*\\s*(?<wn>\\d+\\w*)\\s+(?<ln>.+)(\\s+(м/р|м\\\\р))?",
                        RegexOptions),
                    new Regex("^Рек(\\.)?.*?скв(\\.)*\\s*(?<wn>\\d+\\w*\\s*(\\w{0,3}))\\s+(?<ln>.+)(\\s+(м/р|м\\\\р))?",
                        RegexOptions),
                    new Regex("^Рек.*?скв.*?(?<wn>\\d+\\w*\\s*(\\w{0,3}))\\s+(?<ln>.+)(\\s+(м/р|м\\\\р))?", RegexOptions),
                    new Regex("^.*?скв(\\.)*\\s*(?<wn>\\d+\\w*\\s*(\\w{0,3}))\\s+(?<ln>.+)(\\s+(м/р|м\\\\р))?",
                        RegexOptions),
                    new Regex("Рек.*?скв(\\.)(?<wn>\\d+(-|\\w*)\\s*(\\w{0,3}))\\s+(?<ln>.+)(\\s+(м/р|м\\\\р))?",
                        RegexOptions),
                }
            },
            {
                "1190", new[] {
                    new Regex(".+скв(\\.|.*?)\\s+(№)*\\s*(?<wn>\\d+\\w*)\\s+(?<ln>.+кого|.+кое)\\s+м/р", RegexOptions),
                }
            },
            {
                "1260", new[] {
                    new Regex(".+скв(\\.|.*?)\\s+(№)*\\s*(?<wn>\\d+\\w*)\\s+(?<ln>.+кого|.+кое)\\s+м/р", RegexOptions),
                }
            },
            {
                "1240", new[] {
                    new Regex(@"^(?<ln>Новопортовское)\s+.*?\s+скв\.*?\s*(?<wn>\d+\w*)",
                        RegexOptions),
                }
            },
            {
                "1030", new[] {
                    new Regex("^КВ\\.Восток\\.(?<ln>[\\w-]+)\\s+.+-(?<wn>\\d+)", RegexOptions),
                    new Regex("^КВ\\.Восток\\.(?<ln>[\\w-]+)\\..+скв\\.*?\\s*(?<wn>\\d+\\w*)", RegexOptions),
                }
            },
        };

        /// <summary>
        /// The drill type is read only from the item's uidSpp.
        /// </summary>
        internal static DrillTypeEnum DrillType(this CRS_sap_spp item) {
            return GetDrillTypeFromSpp(item.uidSpp);
        }

        /// <summary>
        /// In the old layout the third piece after splitting on '.' and '-' is used:
        /// "ABCDEF.12.01.3" gives "01", so 1 and Appraisal. In the new layout the two characters at
        /// index 11 are used: "ABCDEFG.123150000" gives "15", so Injection. The old layout is
        /// tested first, so a code with '.' at both index 6 and index 7 is read as old.
        /// </summary>
        public static DrillTypeEnum GetDrillTypeFromSpp(string workBreakdownStructure) {
            string drillTypeStr = null;
            // This sentinel is returned for every case not mapped below.
            var result = (DrillTypeEnum) (-1);
            if (IsOldSppElement(workBreakdownStructure)) {
                drillTypeStr = workBreakdownStructure.Split('.', '-').ElementAt(2);
            }
            else if (IsNewSppElement(workBreakdownStructure)) {
                // IsNewSppElement requires Length > 14, so indices 11 and 12 always exist.
                drillTypeStr = workBreakdownStructure.Substring(11, 2);
            }

            // Covers both the case where neither layout matched, leaving null, and an empty piece
            // produced by two adjacent separators.
            if (string.IsNullOrWhiteSpace(drillTypeStr)) {
                return result;
            }

            if (!int.TryParse(drillTypeStr, out var drillTypeCode)) {
                return result;
            }

            // Only 1, 2 and 15 are mapped; any other number, such as 3, keeps the -1 sentinel.
            switch (drillTypeCode) {
                case 1:
                    result = DrillTypeEnum.Appraisal;
                    break;

                case 2:
                    result = DrillTypeEnum.EvaluationProduction;
                    break;

                case 15:
                    result = DrillTypeEnum.Injection;
                    break;
            }

            return result;
        }

        /// <summary>
        /// ElementAtOrDefault yields '\0' past the end, so a code shorter than 8 characters is
        /// never new. A '.' at index 7 in a code of 14 or fewer characters is also rejected.
        /// </summary>
        private static bool IsNewSppElement(string workBreakdownStructure) {
            return workBreakdownStructure.ElementAtOrDefault(7) == '.' && workBreakdownStructure.Length > 14;
        }

        /// <summary>
        /// Only index 6 is checked and the length is not bounded, so "ABCDEF." counts as old.
        /// </summary>
        private static bool IsOldSppElement(string workBreakdownStructure) {
            return workBreakdownStructure.ElementAtOrDefault(6) == '.';
        }

        /// <summary>
        /// Old layout: the second '.'-separated piece, so "ABCDEF.12.01.3" gives 12. New layout:
        /// the three characters at index 8, so "ABCDEFG.123150000" gives 123. Unlike
        /// GetDrillTypeFromSpp, the old layout splits on '.' only, so a '-' stays in the piece and
        /// parsing fails.
        /// </summary>
        internal static int КодИнвестПроекта(this CRS_sap_spp item) {
            string codeStr = null;
            if (IsOldSppElement(item.uidSpp)) {
                codeStr = item.uidSpp.Split('.').ElementAt(1);
            }
            else if (IsNewSppElement(item.uidSpp)) {
                codeStr = item.uidSpp.Substring(8,3);
            }

            // When no layout matched, codeStr is null and TryParse fails; a non-numeric piece also
            // fails. Both cases give 0.
            return !int.TryParse(codeStr, out var code) ? 0 : code;
        }

        /// <summary>
        /// True only when ClusterName has at least one character other than '0' and '-'. Null,
        /// blank, "0" and "00-0" give false, and "012" gives true.
        /// </summary>
        internal static bool IsInCluster(this CRS_sap_spp item) {
            return !string.IsNullOrWhiteSpace(item.ClusterName) && item.ClusterName.Any(f => f != '0' && f != '-');
        }
    }
}
