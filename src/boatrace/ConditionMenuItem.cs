/*
 * Describes one entry of a condition menu: its Form_NoCodeScript.Category, a regular flag, the
 * TabPage type it stands for, and a display name and description. The constructor fixes all of
 * these; only isEffective can be changed afterwards, and it starts as true.
 */
namespace boatrace
{
    public class ConditionMenuItem
    {
        #region プロパティ
        public Form_NoCodeScript.Category Category { get; private set; }

        public bool isRegular { get; private set; }
        public System.Type TabPageType { get; private set; }

        public string Name { get; private set; }
        public string Description { get; private set; }

        public bool isEffective { get; set; } = true;
        #endregion

        #region コンストラクタ
        public ConditionMenuItem(Form_NoCodeScript.Category category, bool isregular, System.Type tabPageType, string name, string description)
        {
            Category = category;
            isRegular = isregular;
            TabPageType = tabPageType;
            Name = name;
            Description = description;
        }
        #endregion
    }
}
