/*
 * Collects values in a list and, on Update, asks each one to update itself at the priority that
 * was fixed when the group was created, in the order the values were added. A value added twice is
 * updated twice.
 */
using System.Collections.Generic;
using Obtanix.DataAccess;

namespace Obtanix.Xcp
{
    /// <summary>
    /// Values that the host updates together, all at the group's priority.
    /// </summary>
    internal class UpdateGroup : IUpdateGroup
    {
        private readonly List<IUpdateValue> _values = new List<IUpdateValue>();
        private readonly int _priority;

        public UpdateGroup(ISession session, int priority)
        {
            _priority = priority;
        }

        public void Add(IUpdateValue value)
        {
            _values.Add(value);
        }

        public void Update()
        {
            foreach (IUpdateValue value in _values)
            {
                value.UpdateValue(_priority);
            }
        }
    }
}
