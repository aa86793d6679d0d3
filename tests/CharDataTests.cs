/*
 * Tests the character-data loader, the saver and the program entry point against real Shift JIS
 * files in a fresh temporary user-data root. Each test writes data files through the helpers,
 * loads them with CharData.fromDataFolder, and checks the parsed fields, the error strings in
 * "folder\file,line:message" form, or the text written back by CharData.dataSave. The root must be
 * assigned to SelectUserData.userDataFolderName before any load or save, which the constructor
 * does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SiruChaCreate.Tests
{
    // One class, so the static user-data root is never shared between threads.
    public class CharDataTests : IDisposable
    {
        /// <summary>
        /// Every test file is written and read back with this one encoding.
        /// </summary>
        private static readonly Encoding sjis = Encoding.GetEncoding("shift_jis");
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty folder.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "SiruChaCreate" + Guid.NewGuid().ToString("N"));

        public CharDataTests()
        {
            SelectUserData.userDataFolderName = root;
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private string PathOf(string dataFolder, string file)
        {
            // Data-folder names use backslashes; turning them into slashes lets Path.Combine nest
            // them, e.g. "Mod\\Town", "npc.txt" gives root/Mod/Town/CharaData/npc.txt.
            return Path.Combine(root, dataFolder.Replace('\\', '/'), "CharaData", file);
        }

        private void Write(string dataFolder, string file, params string[] lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(dataFolder, file)));
            // Lines are joined with CRLF, and the last line also ends with CRLF.
            File.WriteAllText(PathOf(dataFolder, file), string.Join("\r\n", lines) + "\r\n", sjis);
        }

        private string Read(string dataFolder, string file)
        {
            return File.ReadAllText(PathOf(dataFolder, file), sjis);
        }

        [Fact]
        public void StartPrintsErrorsAndCharactersAndSavesOnlyTheNamedFolder()
        {
            Write("Mod\\Town", "npc.txt", "キャラ名,太郎", "性別,女", "筋力目標値,abc", "顔パーツ指定,目,face/eye.png",
                "筋力目標値,12", "キャラ名,花子", "顔服装指定,上着,a.png,3");
            // The program is not told to save this folder, so its bytes must stay unchanged.
            Write("Mod\\Field", "f.txt", "キャラ名,次郎");
            Write("Graphic\\x", "g.txt", "キャラ名,隠し");
            // The state before saving, used for the round-trip check after Main has rewritten the
            // folder.
            var before = CharData.fromDataFolder("Mod\\Town", new List<string>());
            var field = File.ReadAllBytes(PathOf("Mod\\Field", "f.txt"));

            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Main runs with args[0] as the root and a single folder to save.
                typeof(CharData).Assembly.EntryPoint.Invoke(null, new object[] { new[] { root, "Mod\\Town" } });
            }
            finally
            {
                Console.SetOut(console);
            }

            var lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // Errors print before characters, so the first line is the error.
            Assert.Equal("Mod\\Town\\npc.txt,3:構文エラー。", lines[0]);
            // Only the order of the character lines is left open, so they are sorted before
            // comparing; the folder under Graphic is expected to give no line.
            Assert.Equal(new[] { "Mod\\Field\\f.txt,次郎", "Mod\\Town\\npc.txt,太郎", "Mod\\Town\\npc.txt,花子" },
                lines.Skip(1).OrderBy(l => l, StringComparer.Ordinal));
            Assert.Equal(field, File.ReadAllBytes(PathOf("Mod\\Field", "f.txt")));

            var saved = Read("Mod\\Town", "npc.txt");
            // Every part in partsnamesData other than the eye and clothing entries is expected
            // back with an empty value.
            foreach (var part in new[] { "後髪", "輪郭", "眉", "口", "前髪" })
            {
                Assert.Contains("顔パーツ指定," + part + ",\r\n", saved);
            }
            // The slash in the loaded path is expected to come back as a backslash.
            Assert.Contains("顔パーツ指定,目,face\\eye.png\r\n", saved);
            Assert.DoesNotContain("顔パーツ指定,服装", saved);

            var errors = new List<string>();
            var after = CharData.fromDataFolder("Mod\\Town", errors);
            Assert.Empty(errors);
            Assert.Equal(before.Length, after.Length);
            for (int i = 0; i < before.Length; ++i)
            {
                Assert.Equal(before[i].Name, after[i].Name);
                Assert.Equal(before[i].Sex, after[i].Sex);
                Assert.Equal(before[i].Pow, after[i].Pow);
                Assert.Equal(before[i].FaceData, after[i].FaceData);
                Assert.Equal(before[i].ClothData, after[i].ClothData);
                Assert.Equal(before[i].ClothDataInt, after[i].ClothDataInt);
            }
        }

        [Fact]
        public void LoaderRules()
        {
            Write("Mod\\Town", "a.txt", "性別,女", "# comment", "", "キャラ名,A", "筋力目標値,x", "未知の命令,1",
                "顔合成設定,オフ", "顔パーツ指定,目,a//b/c.png", "顔服装指定,上着,a.png,1", "顔服装指定,上着,b.png,2",
                "顔服装指定,服装,c.png,x", "戦闘用デフォルト服装画像,d.png,1", "戦闘用デフォルト服装画像,e.png,2");
            Write("Mod\\Town", "b.txt", "性別,女", "キャラ名,B");
            var errors = new List<string>();
            var datas = CharData.fromDataFolder("Mod\\Town", errors);
            var a = datas.Single(c => c.Name == "A");

            Assert.Equal(new[] { "Mod\\Town\\b.txt,1:イベント位置名を指定せずに属性を指定できません。" },
                errors.Where(e => e.Contains("b.txt")));
            // The attribute given before the name is dropped, so both characters keep the default
            // sex.
            Assert.Equal(new[] { "男", "男" }, datas.Select(c => c.Sex));
            Assert.Equal(new[]
            {
                "Mod\\Town\\a.txt,1:イベント位置名を指定せずに属性を指定できません。",
                "Mod\\Town\\a.txt,5:構文エラー。",
                "Mod\\Town\\a.txt,6:未対応の命令文を使用しました。",
                "Mod\\Town\\a.txt,11:構文エラー。",
            }, errors.Where(e => e.Contains("a.txt")));
            Assert.False(a.FaceComp);
            // "a//b/c.png" collapses its double slash and comes back as "a\b\c.png".
            Assert.Equal("a\\b\\c.png", a.FaceData["目"]);
            // A repeated clothing line for the same slot keeps only the last entry, while the
            // battle clothing lines below add up.
            Assert.Equal(new[] { "b.png" }, a.ClothData["上着"]);
            Assert.Equal(new[] { 2 }, a.ClothDataInt["上着"]);
            Assert.Equal(new[] { "c.png" }, a.ClothData["服装"]);
            Assert.Equal(new[] { "d.png", "e.png" }, a.battleClothData);
            Assert.Equal(new[] { 1, 2 }, a.battleClothDataInt);
        }

        [Fact]
        public void SaveRules()
        {
            // The empty name still starts a second character, which takes the sex line after it;
            // the unknown command is kept.
            Write("Mod\\Town", "NPCデータ.txt", "キャラ名,オン", "謎の命令,1", "キャラ名,", "性別,女");
            var loaded = CharData.fromDataFolder("Mod\\Town", new List<string>());
            var on = loaded[0];
            on.faceBmp = "f.png";
            on.ViewInfo = " ";
            on.FaceExpData["笑"] = new Dictionary<string, string> { { "口", "m.png" } };
            on.ClothData["上着"] = new List<string> { "a", "b" };
            on.ClothDataInt["上着"] = new List<int> { 3 };
            on.ClothData["服装"] = new List<string> { "a.png", "b.png" };
            var off = new CharData("Mod\\Town") { Name = "オフ", FaceComp = false, faceBmp = "f.png" };
            off.FaceExpData["笑"] = new Dictionary<string, string> { { "口", "m.png" } };
            var other = new CharData("Mod\\Field") { Name = "他" };

            // The Field character is expected to be skipped, leaving three blocks split by "#---"
            // in list order.
            CharData.dataSave("Mod\\Town", new[] { on, other, off, loaded[1] });

            var blocks = Read("Mod\\Town", "NPCデータ.txt").Split(new[] { "#---" }, StringSplitOptions.None);
            Assert.Equal(4, blocks.Length);
            Assert.StartsWith("キャラ名,オン\r\n", blocks[0]);
            Assert.Contains("顔パーツ指定,目,\r\n", blocks[0]);
            Assert.Contains("表情パーツ指定,笑,口,m.png\r\n", blocks[0]);
            // With face compositing on, the base face image is not written even though faceBmp is
            // set.
            Assert.DoesNotContain("顔基本画像", blocks[0]);
            // The numbers list is shorter than the names list, so each missing number is written
            // as 0.
            Assert.Contains("顔服装指定,上着,a,3,b,0\r\n", blocks[0]);
            Assert.Contains("顔服装指定,服装,a.png,0,b.png,0\r\n", blocks[0]);
            // The kept unknown line is written back ending in LF alone.
            Assert.Contains("謎の命令,1\n", blocks[0]);
            Assert.DoesNotContain("見切り時表示情報", blocks[0]);
            Assert.DoesNotContain("ターゲットAI", blocks[0]);
            Assert.Contains("筋力目標値,0\r\n", blocks[0]);
            Assert.Contains("初期限界好感度,50\r\n", blocks[0]);

            Assert.Contains("キャラ名,オフ\r\n", blocks[1]);
            Assert.Contains("顔基本画像,f.png\r\n", blocks[1]);
            // With compositing off, the base image is written but no part or expression lines are.
            Assert.DoesNotContain("パーツ指定", blocks[1]);
            Assert.False(Directory.Exists(Path.Combine(root, "Mod", "Field")));
            var reloaded = CharData.fromDataFolder("Mod\\Town", new List<string>());
            Assert.Equal(new[] { "オン", "オフ", "" }, reloaded.Select(c => c.Name));
            Assert.Equal(new[] { "男", "男", "女" }, reloaded.Select(c => c.Sex));
        }
    }
}
