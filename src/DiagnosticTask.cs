/*
 * Holds the state shared by every diagnostic check: a fixed id, display text, a status and a
 * result message, with Execute as the hook a subclass overrides.
 */
using System;
using System.ComponentModel;
using System.Reflection;
namespace TaldaLio.NDiagnostics
{
    public abstract class DiagnosticTask
    {
        /// <summary>
        /// A GUID without its dashes gives a 32-character hex id, fixed per instance.
        /// </summary>
        private string _id = System.Guid.NewGuid().ToString().Replace("-", "");
        private string _description;
        private TaskStatus _status;
        public string Id
        {
            get
            {
                return _id;
            }
        }
        public TaskGroup taskGroup
        {
            get;
            set;
        }
        public string Name
        {
            get;
            set;
        }
        public string Description
        {
            get
            {
                // An unset or empty description shows the task name instead.
                if (string.IsNullOrEmpty(_description))
                    return Name;
                else
                    return _description;
            }
            set
            {
                _description = value;
            }
        }
        public TaskStatus Status
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
                // The downgrade happens only at assignment, so FailAsWarning must be true before
                // Error is set; turning it on later leaves a stored Error unchanged.
                if (_status == TaskStatus.Error && FailAsWarning)
                {
                    _status = TaskStatus.Warning;
                }
            }
        }
        public string StatusText
        {
            get
            {
                FieldInfo fieldInfo = Status.GetType().GetField(Status.ToString());
                DescriptionAttribute[] attributes = (DescriptionAttribute[])fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false);
                // Uses the enum member's DescriptionAttribute text, or the member name when it has
                // none.
                return attributes.Length > 0 ? attributes[0].Description : Status.ToString();
            }
        }
        public string Message
        {
            get;
            set;
        }
        public bool FailAsWarning
        {
            get;
            set;
        }
        public DiagnosticTask()
        {
            taskGroup = null;
            Name = "Undefined Name";
            // This goes through the setter while FailAsWarning is still false, so the status stays
            // Error.
            Status = TaskStatus.Error;
            Message = string.Empty;
        }
        public virtual bool Execute()
        {
            return false;
        }
    }
}
