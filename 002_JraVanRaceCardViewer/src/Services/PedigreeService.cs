/*
 * Builds a dictionary of horse profiles from fixed-width data records and turns it into ancestor
 * trees. LoadHorseProfiles first reloads a cached profile set with its stamp. It then scans only
 * the records between that stamp and the snapshot end, parses each by record type and merges the
 * result into the same dictionary. Finally it rewrites the cache. BuildPedigree resolves a race
 * card entry to one of these profiles and links sire and dam profiles by ID, recursively, up to a
 * generation limit. Record fields are read at byte offsets after re-encoding the text as code page
 * 932.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using JraVanRaceCardViewer.Infrastructure;
using JraVanRaceCardViewer.JvLink;
using JraVanRaceCardViewer.Models;

namespace JraVanRaceCardViewer.Services
{
    /// <summary>
    /// Sire and Dam stay null when the generation limit is reached, when the parent ID is blank, or
    /// when the horse already appears on the path from the root.
    /// </summary>
    public sealed record PedigreeNode(HorseProfile Profile, PedigreeNode? Sire = null, PedigreeNode? Dam = null);

    public sealed class PedigreeService
    {
        /// <summary>
        /// Legacy blood IDs are eight digits and modern ones ten; TryParseBloodHorse picks between
        /// them from the record's byte length.
        /// </summary>
        private const int LegacyBloodIdLength = 8;
        private const int ModernBloodIdLength = 10;
        /// <summary>
        /// HN records of at most 243 bytes are read with the legacy layout: 8-digit IDs and the
        /// name at byte 38.
        /// </summary>
        private const int LegacyHnRecordLength = 243;
        private const int UmaPedigreeIdLength = 10;
        /// <summary>
        /// UM ancestors occupy up to 14 consecutive 46-byte blocks from byte 204, each a 10-digit
        /// ID followed by a 36-byte name (10 + 36 = 46).
        /// </summary>
        private const int UmaPedigreeStart = 204;
        private const int UmaPedigreeBlockLength = 46;
        private const int UmaPedigreeNameLength = 36;
        private const int UmaPedigreeMaxAncestors = 14;
        /// <summary>
        /// Trailing SK ancestor digits: 112 = 14 IDs of 8 digits, 140 = 14 IDs of 10 digits.
        /// </summary>
        private const int LegacySkAncestorBlockLength = 112;
        private const int ModernSkAncestorBlockLength = 140;
        /// <summary>
        /// Passed unchanged to both OpenCache and WriteCache, so the reader and the writer use the
        /// same key.
        /// </summary>
        private const string ProfileCacheKind = "profiles:v2";
        /// <summary>
        /// Finds any run of ten digits; it is the fallback way of locating IDs when a record's
        /// layout isn't parsed field by field.
        /// </summary>
        private static readonly Regex TenDigitRegex = new Regex(@"\d{10}", RegexOptions.Compiled);
        private static readonly Regex WhitespaceRegex = new Regex(@"\s+", RegexOptions.Compiled);
        /// <summary>
        /// Record types requested from the store; the switch in LoadHorseProfiles dispatches on the
        /// type of each returned record.
        /// </summary>
        private static readonly ISet<string> HorseProfileRecordTypes = new HashSet<string>(StringComparer.Ordinal)
        {
            "UM",
            "SE",
            "HN",
            "SK"
        };

        private readonly JvDataFileStore _store;
        private readonly Action<string> _log;

        public PedigreeService(JvDataFileStore store, Action<string>? log = null)
        {
            _store = store;
            // A no-op logger stands in for null, so _log can be called without checks.
            _log = log ?? (_ => { });
        }

        public Dictionary<string, HorseProfile> LoadHorseProfiles()
            => LoadHorseProfiles(null);

        public Dictionary<string, HorseProfile> LoadHorseProfiles(IProgress<double>? progress)
            => LoadHorseProfiles(progress, null);

        /// <summary>
        /// readEnd fixes the upper bound of the scan; when null, the store's current SnapshotEnd is
        /// used.
        /// </summary>
        internal Dictionary<string, HorseProfile> LoadHorseProfiles(IProgress<double>? progress, long? readEnd)
        {
            var profiles = new Dictionary<string, HorseProfile>(StringComparer.Ordinal);
            long cacheTime = 0;
            // A null reader means no cache was opened; cacheTime then stays 0, so the scan below
            // starts from the beginning.
            using (var r = _store.OpenCache("profiles", ProfileCacheKind, out var stamp))
            if (r != null)
            {
                // An IOException partway through discards everything read so far and resets
                // cacheTime, which forces a full rescan instead of a merge onto a partial set.
                try
                {
                    // Layout is a count followed by nine strings per profile, in the exact order
                    // the WriteCache callback below writes them; the two must change together.
                    int n = r.ReadInt32();
                    for (int i = 0; i < n; i++)
                    {
                        // Reports a fraction every 20,000 profiles; Math.Max keeps the divisor at
                        // least 1.
                        if (progress != null && i % 20000 == 0) progress.Report((double)i / Math.Max(n, 1));
                        var p = new HorseProfile
                        {
                            HorseId = r.ReadString(), HorseName = r.ReadString(), NameEn = r.ReadString(),
                            Sex = r.ReadString(), BirthDateText = r.ReadString(), SireId = r.ReadString(),
                            DamId = r.ReadString(), Source = r.ReadString(), NameDate = r.ReadString()
                        };
                        // Indexing by HorseId means a duplicate ID in the cache keeps the later
                        // entry.
                        profiles[p.HorseId] = p;
                    }
                    // The stamp is taken only after every entry was read, so it marks the point
                    // the cached profiles are complete up to.
                    cacheTime = stamp;
                    _log($"馬データ: 保存した結果から {profiles.Count} 頭");
                }
                catch (IOException) { profiles.Clear(); cacheTime = 0; }
            }

            long end = readEnd ?? _store.SnapshotEnd();
            int ums = 0, ses = 0, hns = 0, sks = 0, scanned = 0;
            // Only records after cacheTime are read; progress goes to the scan only on a full
            // rebuild, because the cache loop above already reported it otherwise.
            foreach (var record in _store.ReadRecordsRange(HorseProfileRecordTypes, cacheTime, end,
                cacheTime == 0 ? progress : null))
            {
                scanned++;
                // Computed once per record and used by MergeProfile to decide which record's horse
                // name is newest.
                string made = MadeDate(record.Raw);
                switch (record.RecordType)
                {
                    case "UM":
                        // One UM record yields the horse plus its ancestors, each merged
                        // separately; ums counts records, not profiles.
                        if (TryParseUmaProfiles(record.Raw, out var umaProfiles))
                        {
                            foreach (var p in umaProfiles) MergeProfile(profiles, p, made);
                            ums++;
                        }
                        break;
                    case "SE":
                        if (TryParseRaceHorse(record.Raw, out var raceHorse)) { MergeProfile(profiles, raceHorse, made); ses++; }
                        break;
                    case "HN":
                        if (TryParseBloodHorse(record.Raw, out var bloodHorse)) { MergeProfile(profiles, bloodHorse, made); hns++; }
                        break;
                    case "SK":
                        if (TryParseOffspringPedigree(record.Raw, out var sk)) { MergeProfile(profiles, sk, made); sks++; }
                        break;
                    case "RA":
                        break;
                    case "O1":
                        break;
                    default:
                        // Any other type falls back to scanning for ten-digit IDs, and its record
                        // type becomes the profile's Source.
                        if (TryParseGenericHorse(record.Raw, record.RecordType, out var gp)) MergeProfile(profiles, gp, made);
                        break;
                }
            }

            _log($"馬データ読込: UM={ums}, SE={ses}, HN={hns}, SK={sks}, Horse={profiles.Count}");
            // The cache is skipped only when it loaded, nothing was scanned and the end equals the
            // stamp; for example, cacheTime 500, end 500, scanned 0 writes nothing.
            if (cacheTime == 0 || scanned > 0 || end != cacheTime)
                _store.WriteCache("profiles", ProfileCacheKind, end, w =>
                {
                    // Null fields are written as empty strings, so profiles reloaded from the
                    // cache hold "" where a fresh parse may have held null.
                    w.Write(profiles.Count);
                    foreach (var p in profiles.Values)
                    {
                        w.Write(p.HorseId); w.Write(p.HorseName ?? ""); w.Write(p.NameEn ?? "");
                        w.Write(p.Sex ?? ""); w.Write(p.BirthDateText ?? ""); w.Write(p.SireId ?? "");
                        w.Write(p.DamId ?? ""); w.Write(p.Source ?? ""); w.Write(p.NameDate ?? "");
                    }
                });
            return profiles;
        }

        /// <summary>
        /// generations counts levels above the horse: 0 returns the horse alone, and 2 adds parents
        /// and grandparents.
        /// </summary>
        public PedigreeNode BuildPedigree(RaceCardEntry entry, IReadOnlyDictionary<string, HorseProfile> profiles,
            int generations)
        {
            var profile = GetOrCreateProfile(entry, profiles);
            return BuildNode(profile, profiles, generations, new HashSet<string>(StringComparer.Ordinal));
        }

        /// <summary>
        /// visited holds the IDs on the current path from the root. Each branch gets its own copy,
        /// so an ancestor may appear on both the sire and the dam side, but a horse met again on
        /// its own line stops the recursion. Blank IDs are never added, so they are not
        /// cycle-checked.
        /// </summary>
        private static PedigreeNode BuildNode(HorseProfile profile, IReadOnlyDictionary<string, HorseProfile> profiles,
            int remainingGenerations, HashSet<string> visited)
        {
            if (!string.IsNullOrWhiteSpace(profile.HorseId) && !visited.Add(profile.HorseId))
                return new PedigreeNode(profile, null, null);

            PedigreeNode? sire = null;
            PedigreeNode? dam = null;
            if (remainingGenerations > 0)
            {
                if (!string.IsNullOrWhiteSpace(profile.SireId))
                {
                    // Copying per branch keeps sire-side IDs out of the dam-side path.
                    var next = new HashSet<string>(visited, StringComparer.Ordinal);
                    sire = BuildNode(GetOrPlaceholder(profile.SireId!, profiles), profiles, remainingGenerations - 1, next);
                }
                if (!string.IsNullOrWhiteSpace(profile.DamId))
                {
                    var next = new HashSet<string>(visited, StringComparer.Ordinal);
                    dam = BuildNode(GetOrPlaceholder(profile.DamId!, profiles), profiles, remainingGenerations - 1, next);
                }
            }
            return new PedigreeNode(profile, sire, dam);
        }

        /// <summary>
        /// Resolution order: an ID match that has parent IDs; then, only when the entry has no ID,
        /// a name match with parents; then an ID match without parents; and last a new SE profile
        /// with no parents. ApplyEntryBasics changes the dictionary's own instance.
        /// </summary>
        private static HorseProfile GetOrCreateProfile(RaceCardEntry entry,
            IReadOnlyDictionary<string, HorseProfile> profiles)
        {
            HorseProfile? existing = null;
            if (!string.IsNullOrWhiteSpace(entry.HorseId) &&
                profiles.TryGetValue(entry.HorseId, out existing))
            {
                ApplyEntryBasics(existing, entry);
                if (HasParentIds(existing)) return existing;
            }

            if (string.IsNullOrWhiteSpace(entry.HorseId))
            {
                // A name match is returned as a new object, so the dictionary entry is not altered
                // by the entry's name or sex.
                var byName = FindByHorseName(entry.HorseName, profiles);
                if (byName != null && HasParentIds(byName))
                {
                    return new HorseProfile
                    {
                        HorseId = byName.HorseId,
                        HorseName = string.IsNullOrWhiteSpace(entry.HorseName) ? byName.HorseName : entry.HorseName,
                        Sex = string.IsNullOrWhiteSpace(entry.Sex) ? byName.Sex : entry.Sex,
                        BirthDateText = byName.BirthDateText,
                        SireId = byName.SireId,
                        DamId = byName.DamId,
                        Source = byName.Source
                    };
                }
            }

            if (existing != null) return existing;

            return new HorseProfile
            {
                HorseId = entry.HorseId,
                HorseName = entry.HorseName,
                Sex = entry.Sex,
                Source = "SE"
            };
        }

        /// <summary>
        /// A missing ID becomes a profile named by the ID itself, with Source "ID" and no parents,
        /// so the recursion ends there.
        /// </summary>
        private static HorseProfile GetOrPlaceholder(string horseId, IReadOnlyDictionary<string, HorseProfile> profiles)
            => profiles.TryGetValue(horseId, out var profile)
                ? profile
                : new HorseProfile { HorseId = horseId, HorseName = horseId, Source = "ID" };

        /// <summary>
        /// Fills only blank name and sex; existing values are kept.
        /// </summary>
        private static void ApplyEntryBasics(HorseProfile profile, RaceCardEntry entry)
        {
            if (string.IsNullOrWhiteSpace(profile.HorseName)) profile.HorseName = entry.HorseName;
            if (string.IsNullOrWhiteSpace(profile.Sex)) profile.Sex = entry.Sex;
        }

        /// <summary>
        /// Names are compared with all whitespace removed, including full-width spaces. Matches
        /// with parent IDs come first, then those from HN. The sort is stable, so remaining ties
        /// keep dictionary order. Each call scans every profile.
        /// </summary>
        private static HorseProfile? FindByHorseName(string? horseName, IReadOnlyDictionary<string, HorseProfile> profiles)
        {
            string normalized = NormalizeName(horseName);
            if (string.IsNullOrWhiteSpace(normalized)) return null;
            return profiles.Values
                .Where(x => string.Equals(NormalizeName(x.HorseName), normalized, StringComparison.Ordinal))
                .OrderByDescending(HasParentIds)
                .ThenByDescending(x => x.Source == "HN")
                .FirstOrDefault();
        }

        /// <summary>
        /// Returns the eight characters at indexes 3 to 10 when all are ASCII digits, otherwise "".
        /// MergeProfile compares these strings ordinally, which for equal-length digit strings
        /// matches numeric order.
        /// </summary>
        private static string MadeDate(string raw)
        {
            if (raw.Length < 11) return "";
            for (int i = 3; i < 11; i++) if (raw[i] < '0' || raw[i] > '9') return "";
            return raw.Substring(3, 8);
        }

        /// <summary>
        /// The first record for an ID is stored as the very instance passed in. Later records only
        /// fill blank fields, so the earliest non-empty sex, birth date and parent IDs win; the
        /// name and Source follow their own rules.
        /// </summary>
        private static void MergeProfile(Dictionary<string, HorseProfile> profiles, HorseProfile incoming, string madeDate)
        {
            if (string.IsNullOrWhiteSpace(incoming.HorseId)) return;
            if (!profiles.TryGetValue(incoming.HorseId, out var current))
            {
                // NameDate is stamped only when a name arrives with the profile, so it always
                // refers to the record that supplied the name.
                if (!string.IsNullOrWhiteSpace(incoming.HorseName)) incoming.NameDate = madeDate;
                profiles[incoming.HorseId] = incoming;
                return;
            }

            // 馬名は作成日が新しいレコードの値を採用
            if (!string.IsNullOrWhiteSpace(incoming.HorseName) && IsBetterName(incoming.HorseName, current.HorseName)
                && (!IsBetterName(current.HorseName, "") || string.CompareOrdinal(madeDate, current.NameDate) >= 0))
            {
                // Replacement needs the incoming name to differ and be usable, and then either the
                // current name is unusable or the incoming date is not older; an equal date
                // favours the incoming name.
                current.HorseName = incoming.HorseName;
                current.NameDate = madeDate;
            }
            if (string.IsNullOrWhiteSpace(current.NameEn)) current.NameEn = incoming.NameEn;
            if (string.IsNullOrWhiteSpace(current.Sex)) current.Sex = incoming.Sex;
            if (string.IsNullOrWhiteSpace(current.BirthDateText)) current.BirthDateText = incoming.BirthDateText;
            if (string.IsNullOrWhiteSpace(current.SireId)) current.SireId = incoming.SireId;
            if (string.IsNullOrWhiteSpace(current.DamId)) current.DamId = incoming.DamId;
            if (ShouldUseIncomingSource(current, incoming)) current.Source = incoming.Source;
        }

        /// <summary>
        /// UM always takes over. SE or ID is replaced by any profile carrying parent IDs. Otherwise
        /// a higher rank must also bring parents or a name; for example, current HN (2) and
        /// incoming SK (3) with a SireId switches to SK. Generic record types rank 0, so they win
        /// only over a blank Source.
        /// </summary>
        private static bool ShouldUseIncomingSource(HorseProfile current, HorseProfile incoming)
        {
            if (string.IsNullOrWhiteSpace(current.Source) || incoming.Source == "UM") return true;
            if ((current.Source == "SE" || current.Source == "ID") && HasParentIds(incoming)) return true;
            return SourceRank(incoming.Source) > SourceRank(current.Source) && (HasParentIds(incoming) || !string.IsNullOrWhiteSpace(incoming.HorseName));
        }

        private static int SourceRank(string? source) => source switch
        {
            "UM" => 4,
            "SK" => 3,
            "HN" => 2,
            "SE" => 1,
            "ID" => 0,
            _ => 0
        };

        /// <summary>
        /// SE layout: 10-digit ID at byte 30, 36-byte name at byte 40, sex code at byte 78.
        /// GetDigits returns "" when any non-digit is present, so a partly filled ID rejects the
        /// record.
        /// </summary>
        private static bool TryParseRaceHorse(string raw, out HorseProfile profile)
        {
            profile = new HorseProfile();
            var rec = new FixedRecordReader(raw);
            string id = rec.GetDigits(30, UmaPedigreeIdLength);
            string name = rec.GetText(40, UmaPedigreeNameLength);
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name)) return false;
            profile = new HorseProfile
            {
                HorseId = id,
                HorseName = name,
                Sex = SexName(rec.GetText(78, 1)),
                Source = "SE"
            };
            return true;
        }

        /// <summary>
        /// The horse ID comes from byte 11, or failing that from the first ten-digit run anywhere
        /// in the record. The name is taken from byte 46, or else guessed from fixed offsets.
        /// </summary>
        private static bool TryParseUmaProfiles(string raw, out List<HorseProfile> profiles)
        {
            profiles = new List<HorseProfile>();
            var rec = new FixedRecordReader(raw);
            string id = FirstValidHorseId(rec.GetDigits(11, UmaPedigreeIdLength),
                FindTenDigitIds(raw).FirstOrDefault());
            if (string.IsNullOrWhiteSpace(id)) return false;

            // Ancestors use a heap layout: index 0 is the sire, 1 the dam, and the parents of
            // index i sit at 2i+2 and 2i+3. For example, i=1 (dam) has parents at 4 and 5, and i=5
            // has parents at 12 and 13, the last of 14 slots.
            var directAncestors = ReadUmaPedigreeAncestors(rec);
            profiles.Add(new HorseProfile
            {
                HorseId = id,
                HorseName = FirstNotEmpty(CleanName(rec.GetText(46, UmaPedigreeNameLength)), GuessHorseName(rec, id)),
                Sex = GuessSex(rec),
                BirthDateText = GuessBirthDate(rec),
                SireId = directAncestors.Count > 0 ? directAncestors[0].HorseId : "",
                DamId = directAncestors.Count > 1 ? directAncestors[1].HorseId : "",
                Source = "UM"
            });

            for (int i = 0; i < directAncestors.Count; i++)
            {
                var ancestor = directAncestors[i];
                int sireIndex = i * 2 + 2;
                int damIndex = i * 2 + 3;
                // Indexes at or beyond the list count get blank parents. Because reading stops at
                // the first empty slot, a gap also drops every later ancestor.
                profiles.Add(new HorseProfile
                {
                    HorseId = ancestor.HorseId,
                    HorseName = ancestor.HorseName,
                    SireId = sireIndex < directAncestors.Count ? directAncestors[sireIndex].HorseId : "",
                    DamId = damIndex < directAncestors.Count ? directAncestors[damIndex].HorseId : "",
                    Source = "UM"
                });
            }

            return true;
        }

        private static bool TryParseBloodHorse(string raw, out HorseProfile profile)
        {
            profile = new HorseProfile();
            var rec = new FixedRecordReader(raw);
            // For example, a 243-byte record uses 8-digit IDs and a name at byte 38; a longer one
            // uses 10-digit IDs and a name at byte 40. The English name sits 72 bytes after the
            // name start.
            int idLength = rec.ByteLength <= LegacyHnRecordLength ? LegacyBloodIdLength : ModernBloodIdLength;
            string id = NormalizeBloodId(rec.GetDigits(11, idLength), idLength);
            if (string.IsNullOrWhiteSpace(id)) return false;
            // Sire and dam are the last 2×idLength bytes of the record (16 in the legacy layout: 8
            // for the sire, then 8 for the dam). If those bytes aren't all digits, both parents
            // stay blank.
            string parentBlock = rec.GetDigitsFromEnd(idLength * 2);
            string sire = parentBlock.Length >= idLength ? NormalizeBloodId(parentBlock.Substring(0, idLength), idLength) : "";
            string dam = parentBlock.Length >= idLength * 2 ? NormalizeBloodId(parentBlock.Substring(idLength, idLength), idLength) : "";
            int nameStart = idLength == LegacyBloodIdLength ? 38 : 40;
            profile = new HorseProfile
            {
                HorseId = id,
                HorseName = CleanName(rec.GetText(nameStart, UmaPedigreeNameLength)),
                NameEn = CleanName(rec.GetText(nameStart + 72, 40)),
                SireId = sire,
                DamId = dam,
                Source = "HN"
            };
            return true;
        }

        /// <summary>
        /// SK layout: 10-digit ID at byte 11, birth date digits at byte 21, sex code at byte 29,
        /// and the ancestor IDs packed at the end of the record; the first two ancestors are the
        /// sire and the dam.
        /// </summary>
        private static bool TryParseOffspringPedigree(string raw, out HorseProfile profile)
        {
            profile = new HorseProfile();
            var rec = new FixedRecordReader(raw);
            string id = FirstValidHorseId(rec.GetDigits(11, UmaPedigreeIdLength));
            if (string.IsNullOrWhiteSpace(id)) return false;

            string block = rec.GetDigitsFromEnd(ModernSkAncestorBlockLength);
            int idLength = ModernBloodIdLength;
            // GetDigitsFromEnd returns "" or a trimmed string, so anything other than exactly 140
            // digits falls back to the 112-digit, 8-digit-ID layout.
            if (block.Length != ModernSkAncestorBlockLength)
            {
                block = rec.GetDigitsFromEnd(LegacySkAncestorBlockLength);
                idLength = LegacyBloodIdLength;
            }
            // Zero or malformed chunks become "" but keep their position, so indexes 0 and 1 still
            // mean sire and dam.
            var ancestors = SplitBloodIds(block, idLength);
            profile = new HorseProfile
            {
                HorseId = id,
                Sex = SexName(rec.GetText(29, 1)),
                BirthDateText = FormatDate(rec.GetDigits(21, 8)),
                SireId = ancestors.Count > 0 ? ancestors[0] : "",
                DamId = ancestors.Count > 1 ? ancestors[1] : "",
                Source = "SK"
            };
            return true;
        }

        /// <summary>
        /// Distinct ten-digit runs in order of appearance are taken as the horse, sire and dam.
        /// </summary>
        private static bool TryParseGenericHorse(string raw, string source, out HorseProfile profile)
        {
            profile = new HorseProfile();
            var ids = FindTenDigitIds(raw).Distinct(StringComparer.Ordinal).ToList();
            if (ids.Count == 0) return false;
            var rec = new FixedRecordReader(raw);
            string id = ids[0];
            profile = new HorseProfile
            {
                HorseId = id,
                HorseName = GuessHorseName(rec, id),
                Sex = GuessSex(rec),
                BirthDateText = GuessBirthDate(rec),
                SireId = ids.Count > 1 ? ids[1] : "",
                DamId = ids.Count > 2 ? ids[2] : "",
                Source = source
            };
            return true;
        }

        /// <summary>
        /// Returns the first value exactly ten characters long; callers pass digit-only strings or
        /// null.
        /// </summary>
        private static string FirstValidHorseId(params string[] values)
        {
            foreach (var value in values)
                if (!string.IsNullOrWhiteSpace(value) && value.Length == UmaPedigreeIdLength) return value;
            return "";
        }

        /// <summary>
        /// Splits the string into consecutive chunks and drops a shorter remainder; for example, 25
        /// digits with idLength 10 give two IDs and ignore the last 5.
        /// </summary>
        private static IReadOnlyList<string> SplitBloodIds(string digits, int idLength)
        {
            if (string.IsNullOrWhiteSpace(digits) || digits.Length < idLength) return Array.Empty<string>();
            var ids = new List<string>();
            for (int i = 0; i + idLength <= digits.Length; i += idLength)
                ids.Add(NormalizeBloodId(digits.Substring(i, idLength), idLength));
            return ids;
        }

        /// <summary>
        /// Stops at the first slot whose ID is missing, not all digits or all zeros, so the list
        /// holds only the leading run of filled slots.
        /// </summary>
        private static List<HorseProfile> ReadUmaPedigreeAncestors(FixedRecordReader rec)
        {
            var result = new List<HorseProfile>();
            for (int i = 0; i < UmaPedigreeMaxAncestors; i++)
            {
                int start = UmaPedigreeStart + i * UmaPedigreeBlockLength;
                string id = NormalizeBloodId(rec.GetDigits(start, UmaPedigreeIdLength));
                if (string.IsNullOrWhiteSpace(id)) break;
                result.Add(new HorseProfile
                {
                    HorseId = id,
                    HorseName = CleanName(rec.GetText(start + UmaPedigreeIdLength, UmaPedigreeNameLength)),
                    Source = "UM"
                });
            }
            return result;
        }

        /// <summary>
        /// Accepts only a trimmed value of the exact length made of ASCII digits and not all zeros;
        /// for example, "00000000" with length 8 becomes "".
        /// </summary>
        private static string NormalizeBloodId(string? value, int expectedLength = UmaPedigreeIdLength)
        {
            string digits = value?.Trim() ?? "";
            return digits.Length == expectedLength && IsAsciiDigits(digits) && !digits.All(c => c == '0')
                ? digits
                : "";
        }

        private static bool HasParentIds(HorseProfile profile)
            => !string.IsNullOrWhiteSpace(profile.SireId) || !string.IsNullOrWhiteSpace(profile.DamId);

        private static List<string> FindTenDigitIds(string raw)
            => TenDigitRegex.Matches(raw).Select(x => x.Value).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();

        /// <summary>
        /// Tries six fixed 36-byte windows, keeps those that pass IsBetterName against the ID, and
        /// takes the highest NameScore; on a tie the stable sort keeps the earlier offset.
        /// </summary>
        private static string GuessHorseName(FixedRecordReader rec, string horseId)
        {
            var candidates = new[]
            {
                rec.GetText(40, UmaPedigreeNameLength), rec.GetText(46, UmaPedigreeNameLength),
                rec.GetText(54, UmaPedigreeNameLength), rec.GetText(62, UmaPedigreeNameLength),
                rec.GetText(74, UmaPedigreeNameLength), rec.GetText(82, UmaPedigreeNameLength)
            };
            return candidates.Select(CleanName).Where(x => IsBetterName(x, horseId)).OrderByDescending(NameScore).FirstOrDefault() ?? "";
        }

        private static string FirstNotEmpty(params string[] values)
            => values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";

        /// <summary>
        /// Trims NULs, ASCII spaces and full-width spaces from both ends, then collapses inner
        /// whitespace runs to single spaces.
        /// </summary>
        private static string CleanName(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            string name = value!.Trim('\0', ' ', '　');
            return WhitespaceRegex.Replace(name, " ").Trim();
        }

        /// <summary>
        /// Removes all whitespace rather than collapsing it; used only for name comparison.
        /// </summary>
        private static string NormalizeName(string? value)
            => new string((value ?? "").Where(c => !char.IsWhiteSpace(c) && c != '　').ToArray());

        /// <summary>
        /// A name is usable when it differs from current, has at least two characters, is not all
        /// digits, and contains katakana, hiragana, a CJK ideograph or an ASCII letter.
        /// MergeProfile passes "" as current to test whether a stored name is usable at all.
        /// </summary>
        private static bool IsBetterName(string value, string current)
        {
            if (string.IsNullOrWhiteSpace(value) || value == current) return false;
            if (value.Length < 2 || value.All(char.IsDigit)) return false;
            return value.Any(c => (c >= 0x30A1 && c <= 0x30F3) || (c >= 0x3041 && c <= 0x3093) || (c >= 0x4E00 && c <= 0x9FAF) || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'));
        }

        /// <summary>
        /// Example: "ABC" scores 2 + 3 = 5, while a five-character katakana name scores 10 + 5 =
        /// 15; length counts for at most 20.
        /// </summary>
        private static int NameScore(string value)
        {
            int score = 0;
            if (value.Any(c => c >= 0x30A1 && c <= 0x30F3)) score += 10;
            if (value.Any(c => c >= 0x4E00 && c <= 0x9FAF)) score += 6;
            if (value.Any(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))) score += 2;
            return score + Math.Min(value.Length, 20);
        }

        /// <summary>
        /// Returns the first of five fixed offsets whose single byte is sex code 1, 2 or 3.
        /// </summary>
        private static string GuessSex(FixedRecordReader rec)
        {
            foreach (var position in new[] { 78, 86, 94, 102, 110 })
            {
                var sex = SexName(rec.GetText(position, 1));
                if (!string.IsNullOrWhiteSpace(sex)) return sex;
            }
            return "";
        }

        /// <summary>
        /// Returns the first offset whose eight digits form year, month and day with the year
        /// between 1970 and 2100, formatted with slashes. The day check allows up to 31 in every
        /// month.
        /// </summary>
        private static string GuessBirthDate(FixedRecordReader rec)
        {
            foreach (var position in new[] { 22, 30, 38, 46 })
            {
                string digits = rec.GetDigits(position, 8);
                if (digits.Length == 8 && int.TryParse(digits.Substring(0, 4), out int y) &&
                    int.TryParse(digits.Substring(4, 2), out int m) && int.TryParse(digits.Substring(6), out int d) &&
                    y >= 1970 && y <= 2100 && m >= 1 && m <= 12 && d >= 1 && d <= 31)
                    return $"{y:0000}/{m:00}/{d:00}";
            }
            return "";
        }

        /// <summary>
        /// Same checks as GuessBirthDate, but for a single known field and with a lower year limit
        /// of 1800.
        /// </summary>
        private static string FormatDate(string digits)
        {
            if (digits.Length == 8 && int.TryParse(digits.Substring(0, 4), out int y) &&
                int.TryParse(digits.Substring(4, 2), out int m) && int.TryParse(digits.Substring(6), out int d) &&
                y >= 1800 && y <= 2100 && m >= 1 && m <= 12 && d >= 1 && d <= 31)
                return $"{y:0000}/{m:00}/{d:00}";
            return "";
        }

        private static string SexName(string code) => code switch { "1" => "牡", "2" => "牝", "3" => "セ", _ => "" };

        private static bool IsAsciiDigits(string value) => value.All(c => c >= '0' && c <= '9');

        /// <summary>
        /// Re-encodes the record string as code page 932 bytes, so offsets count bytes and a
        /// double-byte character takes two positions.
        /// </summary>
        private sealed class FixedRecordReader
        {
            private static readonly Encoding Sjis = Encoding.GetEncoding(932);
            private readonly byte[] _bytes;

            public FixedRecordReader(string raw) => _bytes = Sjis.GetBytes(raw ?? "");

            public int ByteLength => _bytes.Length;

            /// <summary>
            /// A start past the end yields "", and a window running past the end is clipped to the
            /// bytes that remain.
            /// </summary>
            public string GetText(int start, int length)
            {
                if (start < 0 || length <= 0 || start >= _bytes.Length) return "";
                int actual = Math.Min(length, _bytes.Length - start);
                return Sjis.GetString(_bytes, start, actual).Trim('\0', ' ', '　');
            }

            /// <summary>
            /// All or nothing: after trimming, any non-digit returns "", so "12 34" gives "" rather
            /// than "1234".
            /// </summary>
            public string GetDigits(int start, int length)
            {
                string value = GetText(start, length);
                var sb = new StringBuilder();
                foreach (char c in value)
                {
                    if (c >= '0' && c <= '9') sb.Append(c);
                    else return "";
                }
                return sb.ToString();
            }

            /// <summary>
            /// Reads the last length bytes; a record shorter than length, or trailing bytes that
            /// aren't all digits after trimming, give "".
            /// </summary>
            public string GetDigitsFromEnd(int length)
            {
                if (length <= 0 || _bytes.Length < length) return "";
                string value = Sjis.GetString(_bytes, _bytes.Length - length, length).Trim('\0', ' ', '　');
                return IsAsciiDigits(value) ? value : "";
            }
        }
    }
}
