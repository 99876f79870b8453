/*
 * Holds two plain strings, a folder name and the name of its parent, with no validation, so null
 * or empty values are stored exactly as given.
 */
namespace TgzToPstConvertor
{
    public class FolderInfoClass
    {
        private string _FolderName;
        public string FolderName
        {
            get
            {
                return _FolderName;
            }
            set
            {
                _FolderName = value;
            }
        }
        private string _Parent;
        public string Parent
        {
            get
            {
                return _Parent;
            }
            set
            {
                _Parent = value;
            }
        }
    }
}
