/*
 * Groups seven mutable properties into one object: a folder type, two integers, subject, sender
 * name, body and a date. Each setter stores its value unchanged with no checks, so callers must
 * fill and interpret every field themselves.
 */
namespace TgzToPstConvertor
{
    public class TasksClass
    {
        /// <summary>
        /// Free text: no fixed set of allowed folder types is enforced here.
        /// </summary>
        private string _FolderType;

        public string FolderType
        {
            get
            {
                return _FolderType;
            }
            set
            {
                _FolderType = value;
            }
        }

        /// <summary>
        /// Incr and SNo start at 0 until set, and nothing here links the two values.
        /// </summary>
        private int _Incr;
        public int Incr
        {
            get
            {
                return _Incr;
            }
            set
            {
                _Incr = value;
            }
        }
        private int _SNo;
        public int SNo
        {
            get
            {
                return _SNo;
            }
            set
            {
                _SNo = value;
            }
        }
        private string _Subject;

        public string Subject
        {
            get
            {
                return _Subject;
            }
            set
            {
                _Subject = value;
            }
        }
        private string _SenderName;
        public string SenderName
        {
            get
            {
                return _SenderName;
            }
            set
            {
                _SenderName = value;
            }
        }
        private string _Body;
        public string Body
        {
            get
            {
                return _Body;
            }
            set
            {
                _Body = value;
            }
        }
        /// <summary>
        /// Kept as a string rather than a DateTime, so no parsing or format check happens and its
        /// format depends on whoever sets it.
        /// </summary>
        private string _DDate;
        public string DDate
        {
            get
            {
                return _DDate;
            }
            set
            {
                _DDate = value;
            }
        }
    }
}
