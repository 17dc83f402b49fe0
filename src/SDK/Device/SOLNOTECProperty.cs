/*
 * A property the host binds its page to. Setting Value reports the change to the owner's change
 * tracker, which hands it to the host at once or with the rest of its batch.
 */
namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// The non-generic face every property shares, so one table holds them all.
    /// </summary>
    public abstract class SOLNOTECPropertyBase
    {
        public string Name { get; protected set; }
        public string docDesc { get; protected set; }
        public abstract object valueObject { get; }
    }

    public class SOLNOTECProperty<T> : SOLNOTECPropertyBase
    {
        private readonly ICPLLCOwner owner;
        private T _value;

        /// <summary>
        /// The nulls and flags are the host's property options (limits, units, flags); this owner's
        /// host uses none of them.
        /// </summary>
        public SOLNOTECProperty(ICPLLCOwner owner, string name, object o3, object o4, object o5, object o6, bool b7, bool b8, bool b9,
                                object o10, object o11, object o12, object o13, string docDesc)
        {
            this.owner = owner;
            Name = name;
            this.docDesc = docDesc;
        }

        public T Value
        {
            get { return _value; }
            set
            {
                _value = value;
                owner.Base.PropertyChangeTracker.changed(this);
            }
        }

        public override object valueObject => _value;
    }
}
