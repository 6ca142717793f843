// Stand-in: the Pkcs11Interop 4.x high-level classes that ExternalSignature.cs calls, as a thin
// facade over Pkcs11Interop 5.3.0 (the only version served), whose high-level API is interfaces.
// Only the members the project calls are here; each hands on to the 5.3.0 object it wraps.
using System;
using System.Collections.Generic;
using System.Linq;
using Net.Pkcs11Interop.Common;

namespace Net.Pkcs11Interop.HighLevelAPI
{
    /// <summary>
    /// Each wrapper holds one object of the interface-based API and forwards calls to it. Pkcs11
    /// loads the module through the static Factories set, which ObjectAttribute and Mechanism also
    /// use to build their values. Slots come from GetSlotList and sessions from Slot.OpenSession,
    /// and handles and attributes are unwrapped again when passed back into Session.
    /// </summary>
    public class Pkcs11 : IDisposable
    {
        internal static readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();

        private readonly IPkcs11Library _library;

        public Pkcs11(string libraryPath, AppType appType)
        {
            _library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, libraryPath, appType);
        }

        public List<Slot> GetSlotList(SlotsType slotsType)
        {
            return _library.GetSlotList(slotsType).Select(s => new Slot(s)).ToList();
        }

        public void Dispose()
        {
            _library.Dispose();
        }
    }

    public class Slot
    {
        private readonly ISlot _slot;

        internal Slot(ISlot slot)
        {
            _slot = slot;
        }

        public Session OpenSession(SessionType sessionType)
        {
            return new Session(_slot.OpenSession(sessionType));
        }

        public TokenInfo GetTokenInfo()
        {
            return new TokenInfo(_slot.GetTokenInfo());
        }

        public SlotInfo GetSlotInfo()
        {
            return new SlotInfo(_slot.GetSlotInfo());
        }
    }

    public class Session : IDisposable
    {
        private readonly ISession _session;

        internal Session(ISession session)
        {
            _session = session;
        }

        public void Login(CKU userType, string pin)
        {
            _session.Login(userType, pin);
        }

        public List<ObjectHandle> FindAllObjects(List<ObjectAttribute> attributes)
        {
            return _session.FindAllObjects(attributes.Select(a => a.Attribute).ToList()).Select(h => new ObjectHandle(h)).ToList();
        }

        public List<ObjectAttribute> GetAttributeValue(ObjectHandle objectHandle, List<CKA> attributes)
        {
            return _session.GetAttributeValue(objectHandle.Handle, attributes).Select(a => new ObjectAttribute(a)).ToList();
        }

        public byte[] Sign(Mechanism mechanism, ObjectHandle keyHandle, byte[] data)
        {
            return _session.Sign(mechanism.Value, keyHandle.Handle, data);
        }

        public void Dispose()
        {
            _session.Dispose();
        }
    }

    public class ObjectHandle
    {
        internal readonly IObjectHandle Handle;

        internal ObjectHandle(IObjectHandle handle)
        {
            Handle = handle;
        }
    }

    public class ObjectAttribute
    {
        internal readonly IObjectAttribute Attribute;

        internal ObjectAttribute(IObjectAttribute attribute)
        {
            Attribute = attribute;
        }

        public ObjectAttribute(CKA type, CKO value) : this(Pkcs11.Factories.ObjectAttributeFactory.Create(type, value))
        {
        }

        public ObjectAttribute(CKA type, CKC value) : this(Pkcs11.Factories.ObjectAttributeFactory.Create(type, value))
        {
        }

        public byte[] GetValueAsByteArray()
        {
            return Attribute.GetValueAsByteArray();
        }
    }

    public class Mechanism
    {
        internal readonly IMechanism Value;

        public Mechanism(CKM type)
        {
            Value = Pkcs11.Factories.MechanismFactory.Create(type);
        }
    }

    public class TokenInfo
    {
        private readonly ITokenInfo _info;

        internal TokenInfo(ITokenInfo info)
        {
            _info = info;
        }

        public ulong SlotId { get { return _info.SlotId; } }
        public string Label { get { return _info.Label; } }
        public string ManufacturerId { get { return _info.ManufacturerId; } }
        public string Model { get { return _info.Model; } }
        public string SerialNumber { get { return _info.SerialNumber; } }
    }

    /// <summary>
    /// This SlotInfo exposes no members, unlike the library's SlotInfo, which offers slot details
    /// such as SlotId and SlotDescription.
    /// </summary>
    public class SlotInfo
    {
        private readonly ISlotInfo _info;

        internal SlotInfo(ISlotInfo info)
        {
            _info = info;
        }
    }
}
