/*
 * Loads and saves character definitions stored as Shift_JIS comma-separated text files in the
 * CharaData subfolder of each user-data folder. fromAllFolder walks two folder levels under
 * SelectUserData.userDataFolderName and passes each relative path to fromDataFolder.
 * fromDataFolder parses every .txt file line by line into CharData objects and adds
 * position-tagged messages to the caller's errors list instead of throwing. dataSave reverses
 * this: it serializes the characters that belong to one path, groups their text by FileName and
 * rewrites each of those files. Lines the loader does not recognise are kept in etcData so they
 * are written back unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SiruChaCreate
{
    /// <summary>
    /// Holds one character's settings in memory; the string keys and defaults match the key names
    /// used in the text format that fromDataFolder reads and dataSave writes.
    /// </summary>
    class CharData
    {
        /// <summary>
        /// Maps a face part name to an image path. The constructor pre-fills it, so on save (with
        /// face composition on) every part appears, even those left blank.
        /// </summary>
        public readonly Dictionary<string, string> FaceData = new Dictionary<string, string>();
        /// <summary>
        /// Maps an expression key (field 1 of a "表情パーツ指定" line) to an inner map from part name
        /// (field 2) to image path (field 3).
        /// </summary>
        public readonly Dictionary<string, Dictionary<string, string>> FaceExpData
            = new Dictionary<string, Dictionary<string, string>>();
        public readonly Dictionary<string, int> FaceColorData = new Dictionary<string, int>();

        /// <summary>
        /// ClothData and ClothDataInt are parallel lists under the same key: the path at index n
        /// pairs with the number at index n. ClothDataInt can be shorter after loading, and
        /// dataSave pads it with zeros.
        /// </summary>
        public readonly Dictionary<string, List<string>> ClothData = new Dictionary<string, List<string>>();
        public readonly Dictionary<string, List<int>> ClothDataInt = new Dictionary<string, List<int>>();
        public string BattleHair = string.Empty;
        /// <summary>
        /// Parallel to battleClothDataInt in the same way as ClothData and ClothDataInt, but stored
        /// as a single list rather than per key.
        /// </summary>
        public readonly List<string> battleClothData = new List<string>();
        public readonly List<int> battleClothDataInt = new List<int>();


        public readonly List<string> Potensyal = new List<string>();
        /// <summary>
        /// Skills and HasSkills are keyed by the integer in field 1 of their lines; a later line
        /// with the same integer replaces the earlier list.
        /// </summary>
        public readonly Dictionary<int, List<string>> Skills = new Dictionary<int, List<string>>();
        public readonly Dictionary<int, List<string>> HasSkills = new Dictionary<int, List<string>>();
        public readonly Dictionary<string, string> TradeEvent = new Dictionary<string, string>();


        /// <summary>
        /// The "folder\subfolder" path relative to the user-data root. dataSave writes a character
        /// only when this equals its path argument.
        /// </summary>
        public string UserDataName;
        /// <summary>
        /// The default value applies only to characters built outside the loader; fromDataFolder
        /// replaces it with the source file's name, so dataSave writes the character back into that
        /// file.
        /// </summary>
        public string FileName;
        public string Name;
        public string Sex = "男";
        public string ViewInfo = string.Empty;
        public bool FaceComp = true;

        public int InitGrow;
        public int Grow;
        public int Pow;
        public int Spd;
        public int Vit;
        public int Inte;
        public int Will;
        public int Cha;
        public int Life;
        public int SienP;

        public string faceBmp;
        public string BattleBase = string.Empty;
        public string BattleFace = string.Empty;

        public string Wep = "なし";
        public string Arm = "なし";

        public int InitLove = 50;

        public string TargetAI = string.Empty;
        public string StmAI = string.Empty;

        public string firstCall = string.Empty;

        /// <summary>
        /// Collects raw unrecognised lines, each ending with "\n", so dataSave can write them back
        /// after the known keys.
        /// </summary>
        private string etcData = string.Empty;

        public CharData(string UserDataName)
        {
            this.UserDataName = UserDataName;
            this.FileName = "NPCデータ.txt";

            // Seeds FaceData with an empty value for each entry of Form1.partsnamesData, except
            // names starting with "服装".
            foreach (var n in Form1.partsnamesData)
            {
                if (!n.StartsWith("服装"))
                {
                    this.FaceData[n] = string.Empty;
                }
            }
        }

        /// <summary>
        /// Collects characters from every second-level folder under the user-data root. Any
        /// exception, such as a missing root folder, discards everything gathered so far and
        /// returns an empty array. Messages already added to errors stay there.
        /// </summary>
        static public CharData[] fromAllFolder(List<string> errors)
        {
            try
            {
                var result = new List<CharData>();

                var udir = new DirectoryInfo(SelectUserData.userDataFolderName);
                foreach (var n in udir.GetDirectories())
                {
                    // These two top-level folders are skipped entirely; every other top-level
                    // folder is expected to hold subfolders, each read as its own data path.
                    if (n.Name.Equals("Graphic") || n.Name.Equals("Sound"))
                        continue;
                    foreach (var u in n.GetDirectories())
                    {
                        // Passes a path such as "A\B", which becomes each character's UserDataName
                        // and the prefix of its error messages.
                        result.AddRange(fromDataFolder(n.Name + "\\" + u.Name, errors));
                    }
                }
                return result.ToArray();
            }
            catch
            {
                return new CharData[] { };
            }
        }
        /// <summary>
        /// Parses each *.txt file in &lt;root&gt;\path\CharaData into characters, in file order. A
        /// missing folder yields an empty array and no error. Each error is recorded as
        /// "path\file,lineNumber:message" and parsing continues with the next line.
        /// </summary>
        static public CharData[] fromDataFolder(string path, List<string> errors)
        {
            var result = new List<CharData>();
            var dir = new DirectoryInfo(SelectUserData.userDataFolderName + "\\" + path + "\\CharaData");
            if (!dir.Exists)
            {
                return result.ToArray();
            }

            var fs = dir.GetFiles("*.txt");
            foreach (var f in fs)
            {
                // Each file starts with no current character until its first "キャラ名" line.
                CharData now = null;
                using (var sr = new StreamReader(f.FullName, Encoding.GetEncoding("shift_jis")))
                {
                    // Counts every physical line, including comments and blanks, so reported
                    // positions are 1-based line numbers in the file.
                    int i = 0;
                    string line;
                    string[] sp;

                    while (!sr.EndOfStream)
                    {
                        line = sr.ReadLine().Trim();
                        ++i;

                        // Splits on commas and trims each field, so "顔パーツ指定, 目 , a/b.png" gives
                        // the fields "顔パーツ指定", "目" and "a/b.png". Fields cannot themselves contain
                        // commas.
                        sp = line.Split(',');
                        for (int n = 0; n < sp.Length; ++n)
                        {
                            sp[n] = sp[n].Trim();
                        }
                        // Lines starting with "#" are comments; dataSave's separator line relies
                        // on this.
                        if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line))
                            continue;
                        // Any exception inside, such as a missing field (IndexOutOfRange) or a
                        // non-numeric int.Parse, is recorded as a syntax error for this line only.
                        // Changes made to the character before the exception are kept.
                        try
                        {
                            if (sp[0].Equals("キャラ名"))
                            {
                                // Every "キャラ名" line starts a new character, and the following
                                // attribute lines apply to it until the next "キャラ名". A repeated
                                // name creates a second, separate character.
                                now = new CharData(path);
                                now.FileName = f.Name;
                                now.Name = sp[1];
                                result.Add(now);
                            }
                            else
                            {
                                // An attribute before the first "キャラ名" in a file is reported and
                                // ignored.
                                if (now == null)
                                {
                                    errors.Add(path + "\\" + f.Name + "," + i + ":" + "イベント位置名を指定せずに属性を指定できません。");
                                    continue;
                                }
                                switch (sp[0])
                                {
                                    case "顔合成設定":
                                    {
                                        // Only the exact value "オン" turns composition on; any
                                        // other value, including a typo, turns it off.
                                        if (sp[1].Equals("オン"))
                                        {
                                            now.FaceComp = true;
                                        }
                                        else
                                        {
                                            now.FaceComp = false;
                                        }
                                        break;
                                    }
                                    case "性別":
                                    {
                                        now.Sex = sp[1];
                                        break;
                                    }
                                    case "見切り時表示情報":
                                    {
                                        now.ViewInfo = sp[1];
                                        break;
                                    }
                                    case "顔パーツ指定":
                                    {
                                        // Path values convert "/" to "\" and then collapse one
                                        // doubled backslash, so "face//eye.png" becomes
                                        // "face\\eye.png" and then "face\eye.png". The same
                                        // normalisation is used for every image path below.
                                        now.FaceData[sp[1]] = sp[2].Replace("/", "\\").Replace("\\\\", "\\");
                                        break;
                                    }
                                    case "表情パーツ指定":
                                    {
                                        if (!now.FaceExpData.ContainsKey(sp[1]))
                                        {
                                            now.FaceExpData[sp[1]] = new Dictionary<string, string>();
                                        }
                                        now.FaceExpData[sp[1]][sp[2]] = sp[3].Replace("/", "\\").Replace("\\\\", "\\");
                                        break;
                                    }
                                    case "顔カラー指定":
                                    {
                                        now.FaceColorData[sp[1]] = int.Parse(sp[2]);
                                        break;
                                    }
                                    case "顔服装指定":
                                    {
                                        // Fields from index 2 are read in pairs (path, number).
                                        // "顔服装指定,K,a,1,b" gives ClothData[K] = [a, b] and
                                        // ClothDataInt[K] = [1]. Because the lists are recreated
                                        // here, a later line with the same key replaces the
                                        // earlier one.
                                        now.ClothData[sp[1]] = new List<string>();
                                        now.ClothDataInt[sp[1]] = new List<int>();
                                        for (int n = 2; n < sp.Length; n += 2)
                                        {
                                            now.ClothData[sp[1]].Add(sp[n].Replace("/", "\\").Replace("\\\\", "\\"));
                                            if (n + 1 < sp.Length)
                                            {
                                                now.ClothDataInt[sp[1]].Add(int.Parse(sp[n + 1]));
                                            }
                                        }
                                        break;
                                    }
                                    case "戦闘用髪画像[+-.png除く]":
                                    {
                                        now.BattleHair = sp[1].Replace("/", "\\").Replace("\\\\", "\\");
                                        break;
                                    }
                                    case "戦闘用デフォルト服装画像":
                                    {
                                        // Unlike "顔服装指定", this appends to the existing lists, so
                                        // several lines accumulate pairs starting at field 1.
                                        for (int n = 1; n < sp.Length; n += 2)
                                        {
                                            now.battleClothData.Add(sp[n].Replace("/", "\\").Replace("\\\\", "\\"));
                                            if (n + 1 < sp.Length)
                                            {
                                                now.battleClothDataInt.Add(int.Parse(sp[n + 1]));
                                            }
                                        }
                                        break;
                                    }
                                    case "戦闘用ベース画像":
                                    {
                                        now.BattleBase = sp[1].Replace("/", "\\").Replace("\\\\", "\\");
                                        break;
                                    }
                                    case "戦闘用顔画像":
                                    {
                                        now.BattleFace = sp[1].Replace("/", "\\").Replace("\\\\", "\\");
                                        break;
                                    }

                                    case "初期限界好感度":
                                    {
                                        now.InitLove = int.Parse(sp[1]);
                                        break;
                                    }
                                    case "初期成長度":
                                    {
                                        now.InitGrow = int.Parse(sp[1]);
                                        break;
                                    }
                                    case "成長率":
                                    {
                                        now.Grow = int.Parse(sp[1]);
                                        break;
                                    }
                                    case "筋力目標値":
                                    {
                                        now.Pow = int.Parse(sp[1]);
                                        break;
                                    }
                                    case "敏捷目標値":
                                    {
                                        now.Spd = int.Parse(sp[1]);
                                        break;
                                    }
                                    case "生命目標値":
                                    {
                                        now.Vit = int.Parse(sp[1]);
                                        break;
                                    }
                                    case "知力目標値":
                                    {
                                        now.Inte = int.Parse(sp[1]);
                                        break;
                                    }
                                    case "意志目標値":
                                    {
                                        now.Will = int.Parse(sp[1]);
                                        break;
                                    }
                                    case "魅力目標値":
                                    {
                                        now.Cha = int.Parse(sp[1]);
                                        break;
                                    }
                                    case "LIFE補正値":
                                    {
                                        now.Life = int.Parse(sp[1]);
                                        break;
                                    }
                                    case "ポテンシャル":
                                    {
                                        // Appends, so several "ポテンシャル" lines combine into one
                                        // list.
                                        for (int n = 1; n < sp.Length; ++n)
                                        {
                                            now.Potensyal.Add(sp[n]);
                                        }
                                        break;
                                    }
                                    case "習得スキル":
                                    {
                                        now.Skills[int.Parse(sp[1])] = new List<string>();
                                        for (int n = 2; n < sp.Length; ++n)
                                        {
                                            // Reparses field 1 on each iteration; it gives the
                                            // same key that the list was created under just above.
                                            now.Skills[int.Parse(sp[1])].Add(sp[n]);
                                        }
                                        break;
                                    }
                                    case "戦闘スキル欄":
                                    {
                                        now.HasSkills[int.Parse(sp[1])] = new List<string>();
                                        for (int n = 2; n < sp.Length; ++n)
                                        {
                                            now.HasSkills[int.Parse(sp[1])].Add(sp[n]);
                                        }
                                        break;
                                    }
                                    case "初期武器":
                                    {
                                        now.Wep = sp[1];
                                        break;
                                    }
                                    case "初期防具":
                                    {
                                        now.Arm = sp[1];
                                        break;
                                    }
                                    case "ターゲットAI":
                                    {
                                        now.TargetAI = sp[1];
                                        break;
                                    }
                                    case "スタミナ考慮AI":
                                    {
                                        now.StmAI = sp[1];
                                        break;
                                    }
                                    case "味方支援率[％]":
                                    {
                                        now.SienP = int.Parse(sp[1]);
                                        break;
                                    }
                                    case "顔基本画像":
                                    {
                                        now.faceBmp = sp[1].Replace("/", "\\").Replace("\\\\", "\\");
                                        break;
                                    }
                                    case "交換時受取アイテム/イベント登録":
                                    {
                                        // The key is field 2's predecessor (field 1) and the value
                                        // is field 2; any fields after that are ignored.
                                        now.TradeEvent[sp[1]] = sp[2];
                                        break;
                                    }
                                    case "一人称":
                                    {
                                        now.firstCall = sp[1];
                                        break;
                                    }
                                    default:
                                    {
                                        // The raw trimmed line is kept even though it is reported,
                                        // so an unknown key survives a load-and-save round trip.
                                        now.etcData += line + "\n";
                                        errors.Add(path + "\\" + f.Name + "," + i + ":" + "未対応の命令文を使用しました。");
                                        break;
                                    }
                                }
                            }
                        }
                        catch
                        {
                            errors.Add(path + "\\" + f.Name + "," + i + ":" + "構文エラー。");
                        }
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Rebuilds the text of every character whose UserDataName equals path, concatenates the
        /// blocks by FileName in array order, and overwrites each of those files. Files in that
        /// folder that hold none of these characters are left untouched. It also mutates the
        /// characters by padding their ClothDataInt and battleClothDataInt lists with zeros.
        /// </summary>
        public static void dataSave(string path, CharData[] datas)
        {
            var fileOutputs = new Dictionary<string, string>();

            foreach (var now in datas)
            {
                var output = string.Empty;
                if (!now.UserDataName.Equals(path))
                    continue;

                // "キャラ名" must come first, because the loader starts a new character only on that
                // line. It is written even when the name is blank, so the block stays its own.
                lineOut(ref output, "キャラ名", now.Name);
                line(ref output, "性別", now.Sex);
                line(ref output, "一人称", now.firstCall);

                // Only one face mode is written: with composition on, faceBmp is omitted; with it
                // off, FaceData and FaceExpData are omitted, so those entries are not in the saved
                // file.
                if (now.FaceComp)
                {
                    output += "顔合成設定,オン\r\n";
                    foreach (var k in now.FaceData)
                    {
                        // lineOut keeps blank parts as "顔パーツ指定,name," lines. On reload this sets
                        // the part to an empty string, and the key set stays the same.
                        lineOut(ref output, "顔パーツ指定," + k.Key, k.Value);
                    }
                    foreach (var k in now.FaceExpData)
                    {
                        foreach (var j in k.Value)
                        {
                            line(ref output, "表情パーツ指定," + k.Key + "," + j.Key, j.Value);
                        }
                    }
                }
                else
                {
                    output += "顔合成設定,オフ\r\n";
                    // Written directly rather than through line(), so a null or blank faceBmp
                    // still produces "顔基本画像," with an empty value.
                    output += "顔基本画像," + now.faceBmp + "\r\n";
                }
                foreach (var k in now.FaceColorData)
                {
                    line(ref output, "顔カラー指定," + k.Key, k.Value);
                }
                foreach (var k in now.ClothData)
                {
                    var lis = new List<string>();
                    if (now.ClothDataInt.ContainsKey(k.Key))
                    {
                        // Pads the numbers to the path count with zeros. For paths [a, "", b] and
                        // numbers [1], this gives [1, 0, 0] and the output "顔服装指定,K,a,1,b,0". A
                        // blank path is dropped together with its number. If every path is blank,
                        // the joined value is empty and line() writes nothing.
                        for (var i = now.ClothDataInt[k.Key].Count; i < k.Value.Count; ++i)
                        {
                            now.ClothDataInt[k.Key].Add(0);
                        }
                    }
                    else
                    {
                        now.ClothDataInt[k.Key] = new List<int>();
                        for (var i = 0; i < k.Value.Count; ++i)
                        {
                            now.ClothDataInt[k.Key].Add(0);
                        }
                    }
                    for (int i = 0; i < k.Value.Count; ++i)
                    {
                        if (string.IsNullOrWhiteSpace(k.Value[i]))
                            continue;
                        lis.Add(k.Value[i]);
                        if (now.ClothDataInt.ContainsKey(k.Key) && i < now.ClothDataInt[k.Key].Count)
                        {
                            lis[lis.Count - 1] += "," + now.ClothDataInt[k.Key][i];
                        }
                    }
                    line(ref output, "顔服装指定," + k.Key, string.Join(",", lis));
                }

                // A blank line only for readability; the loader skips it.
                output += "\r\n";

                line(ref output, "見切り時表示情報", now.ViewInfo);

                line(ref output, "戦闘用髪画像[+-.png除く]", now.BattleHair);

                var ls = new List<string>();
                // Same zero padding and blank-path skipping as ClothData: paths [x, y] with
                // numbers [3] are written as "x,3,y,0".
                for (int i = now.battleClothDataInt.Count; i < now.battleClothData.Count; ++i)
                {
                    now.battleClothDataInt.Add(0);
                }
                for (int i = 0; i < now.battleClothData.Count; ++i)
                {
                    if (string.IsNullOrWhiteSpace(now.battleClothData[i]))
                        continue;
                    ls.Add(now.battleClothData[i]);
                    if (i < now.battleClothDataInt.Count)
                    {
                        ls[ls.Count - 1] += "," + now.battleClothDataInt[i];
                    }
                }
                line(ref output, "戦闘用デフォルト服装画像", string.Join(",", ls));

                line(ref output, "戦闘用ベース画像", now.BattleBase);
                line(ref output, "戦闘用顔画像", now.BattleFace);

                // The int overload always writes, so zero values appear in the file, while blank
                // string values such as Wep are omitted and fall back to the field defaults on
                // reload.
                line(ref output, "初期成長度", now.InitGrow);
                line(ref output, "成長率", now.Grow);
                line(ref output, "筋力目標値", now.Pow);
                line(ref output, "敏捷目標値", now.Spd);
                line(ref output, "生命目標値", now.Vit);
                line(ref output, "知力目標値", now.Inte);
                line(ref output, "意志目標値", now.Will);
                line(ref output, "魅力目標値", now.Cha);
                line(ref output, "LIFE補正値", now.Life);

                line(ref output, "ポテンシャル", string.Join(",", now.Potensyal));
                foreach (var k in now.Skills)
                {
                    line(ref output, "習得スキル," + k.Key, string.Join(",", k.Value));
                }
                foreach (var k in now.HasSkills)
                {
                    line(ref output, "戦闘スキル欄," + k.Key, string.Join(",", k.Value));
                }
                line(ref output, "初期武器", now.Wep);
                line(ref output, "初期防具", now.Arm);
                line(ref output, "ターゲットAI", now.TargetAI);
                line(ref output, "スタミナ考慮AI", now.StmAI);
                line(ref output, "味方支援率[％]", now.SienP);
                foreach (var k in now.TradeEvent)
                {
                    line(ref output, "交換時受取アイテム/イベント登録," + k.Key, k.Value);
                }
                line(ref output, "初期限界好感度", now.InitLove);
                // Raw unrecognised lines go last and end in "\n", not "\r\n". Reading with
                // ReadLine accepts both.
                output += now.etcData;

                // Starts with "#", so the loader treats this separator between characters as a
                // comment.
                output += "#---------------------------------------------------------------------------#\r\n";

                if (!fileOutputs.ContainsKey(now.FileName))
                    fileOutputs[now.FileName] = string.Empty;
                fileOutputs[now.FileName] += output;
            }
            foreach (var k in fileOutputs)
            {
                // Ensures <root>\path\CharaData exists before the first file is written. Each file
                // is then opened with append set to false, which replaces its previous contents.
                createDir(SelectUserData.userDataFolderName + "\\" + path + "\\CharaData\\");
                using (var sw = new StreamWriter(SelectUserData.userDataFolderName + "\\" + path
                    + "\\CharaData\\" + k.Key,
                    false, Encoding.GetEncoding("shift_jis")))
                {
                    sw.Write(k.Value);
                }
            }
        }

        /// <summary>
        /// Creates missing ancestors first by recursing on the parent and stops at the first folder
        /// that already exists.
        /// </summary>
        private static void createDir(string p)
        {
            var dir = new DirectoryInfo(p);
            if (dir.Exists)
                return;
            createDir(dir.Parent.FullName);
            dir.Create();
        }

        private static void line(ref string output, string key, int value)
        {
            output += key + "," + value + "\r\n";
        }

        /// <summary>
        /// Skips null or whitespace values, so optional keys are left out instead of being written
        /// empty.
        /// </summary>
        private static void line(ref string output, string key, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                output += key + "," + value + "\r\n";
        }

        /// <summary>
        /// Unlike line(), this always writes the key. It is used where the key must be present even
        /// with an empty value, such as "キャラ名", which starts each block.
        /// </summary>
        private static void lineOut(ref string output, string key, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                output += key + ",\r\n";
            else
                output += key + "," + value + "\r\n";
        }
    }
}
