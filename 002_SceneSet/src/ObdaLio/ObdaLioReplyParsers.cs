/*
 * Reply parsers for group and scene queries, built through static factories that match the
 * ReplyFactory delegate used in the command table. Each constructor runs the base Parse, which
 * calls DerivedParse only for a successful reply. DerivedParse turns the text into a collection:
 * group numbers, flat-numbered scene names held as RouterSceneName, or raw load tokens. Malformed
 * items are skipped rather than raising errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObdaLio
{
    public class GroupsReplyParser : ObdaLioReplyParser
    {
        HashSet<int> groups = new HashSet<int>();
        /// <summary>
        /// The setter is empty; the set is only filled by DerivedParse.
        /// </summary>
        public HashSet<int> Groups { get => groups; private set { } }
        public static GroupsReplyParser GroupsReplyParserFactory(string reply, TargetedMessage.MessageError MessageError)
        {
            return new GroupsReplyParser(reply, MessageError);
        }

        private GroupsReplyParser()
        {

        }
        private GroupsReplyParser(string reply, TargetedMessage.MessageError MessageError)
        {
            Parse(reply, MessageError);
        }

        protected override void DerivedParse(string replyText)
        {


            // Splits on commas and spaces and keeps any non-zero integer not above 16383; the set
            // drops duplicates. For example, "1, 5,0,20000,5,x" yields {1, 5}.
            string[] items = replyText.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string item in items)
            {
                int val = 0;
                if (int.TryParse(item, out val))
                {
                    if (val != 0 && val <= 16383)
                    {
                        groups.Add(val);
                    }
                }
            }
        }
    }

    public class RouterSceneName
    {
        /// <summary>
        /// Scene holds the flat number (block - 1) * 16 + scene, not the per-block scene.
        /// </summary>
        int group = 0;
        int scene = 0;
        string name = "";
        public RouterSceneName(int Group, int Scene, string Name)
        {
            group = Group;
            scene = Scene;
            name = Name;
        }
        public int Group { get => group; private set { } }
        public int Scene { get => scene; private set { } }
        public string Name { get => name; private set { } }
    }

    public class SceneNamesReplyParser : ObdaLioReplyParser
    {
        List<RouterSceneName> sceneNames = new List<RouterSceneName>();
        public List<RouterSceneName> SceneNames { get => sceneNames; private set { } }

        public static SceneNamesReplyParser SceneNamesReplyParserFactory(string reply, TargetedMessage.MessageError MessageError)
        {
            return new SceneNamesReplyParser(reply, MessageError);
        }

        private SceneNamesReplyParser()
        {

        }
        private SceneNamesReplyParser(string reply, TargetedMessage.MessageError MessageError)
        {
            Parse(reply, MessageError);
        }

        protected override void DerivedParse(string replyText)
        {
            // Each comma-separated item is expected as "group.block.scene" and a name, separated
            // by '@' or ':'. The split must give exactly two parts, so an empty name, or a name
            // containing '@' or ':', skips the item. A name containing a comma is cut up by the
            // first split.
            string[] items = replyText.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string item in items)
            {
                string[] parts = item.Split(new char[] { '@', ':' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Count() == 2)
                {
                    // Exactly three dot-separated integers are required; anything else skips the
                    // item. For example, "3.2.5@Evening" gives group 3, block 2, scene 5, stored
                    // as scene 21 with name "Evening".
                    string[] groupblockscene = parts[0].Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                    if (groupblockscene.Count() == 3)
                    {
                        int grp = 0;
                        int blk = 0;
                        int scn = 0;

                        if (int.TryParse(groupblockscene[0], out grp) &&
                            int.TryParse(groupblockscene[1], out blk) &&
                            int.TryParse(groupblockscene[2], out scn))
                        {
                            // The same formula as CompareGroupBlockScene, so these entries can be
                            // matched against commands.
                            scn = (blk - 1) * 16 + scn; //**  scene is 16 per block
                            sceneNames.Add(new RouterSceneName(grp, scn, parts[1]));
                        }
                    }
                }
            }
        }
    }

    public class GroupReplyParser : ObdaLioReplyParser
    {
        List<string> loads = new List<string>();

        public List<string> Loads { get => loads; private set { } }

        public static GroupReplyParser GroupReplyParserFactory(string reply, TargetedMessage.MessageError MessageError)
        {
            return new GroupReplyParser(reply, MessageError);
        }

        private GroupReplyParser()
        {

        }
        private GroupReplyParser(string reply, TargetedMessage.MessageError MessageError)
        {
            Parse(reply, MessageError);
        }

        protected override void DerivedParse(string replyText)
        {
            //DC: Device category, which defines which commands will be sent to the device. Can be one of the following: 
            //Lighting = 0,  1:Heating = 8,  2:Blinds = 16,  3:Audio = 24, 4:Video = 32, 5:Time = 40,  6:Sensors =  48		
            string[] items = replyText.Split(new char[] { ',', ' ', '@' }, StringSplitOptions.RemoveEmptyEntries);

            // Every token is kept as text with no numeric check, after splitting on commas, spaces
            // and '@'. For example, "@1,@2 @7" yields "1", "2" and "7".
            foreach (string item in items)
            {
                loads.Add(item);
            }
        }
    }
}
