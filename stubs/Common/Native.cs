// Stand-in for the Windows COM runtime under DirectShow and Media Foundation: the GUID struct, and the
// block an interface pointer points at, which holds the stand-in object behind it.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal unsafe struct _GUID
{
    public UInt32 Data1;
    public UInt16 Data2;
    public UInt16 Data3;
    public fixed Byte Data4[8];

    public static implicit operator _GUID(Guid guid) { return *(_GUID*)&guid; }
    public static implicit operator Guid(_GUID guid) { return *(Guid*)&guid; }

    // The media subtype GUID that Windows forms from a FOURCC or a format tag.
    internal static _GUID FourCC(UInt32 code) { return new Guid(code, 0, 0x10, 0x80, 0, 0, 0xaa, 0, 0x38, 0x9b, 0x71); }
    internal static _GUID FourCC(String code) { return FourCC(BitConverter.ToUInt32(System.Text.Encoding.ASCII.GetBytes(code), 0)); }
}

internal unsafe struct ComObject
{
    IntPtr m_handle;
    Int32 m_refs;

    internal static void* Create(Object target)
    {
        ComObject* p = (ComObject*)NativeMemory.Alloc((nuint)sizeof(ComObject));
        p->m_handle = GCHandle.ToIntPtr(GCHandle.Alloc(target));
        p->m_refs = 1;
        return p;
    }

    // A new pointer to the object; a null object gives null and E_NOINTERFACE.
    internal static Int32 Out(Object target, void** ppv)
    {
        *ppv = target == null ? null : Create(target);
        return target == null ? unchecked((Int32)0x80004002) : 0;
    }

    internal static T Of<T>(void* p) where T : class { return p == null ? null : ((ComObject*)p)->Target as T; }

    internal Object Target { get { return GCHandle.FromIntPtr(m_handle).Target; } }

    internal UInt32 AddRef() { return (UInt32)(++m_refs); }

    internal UInt32 Release()
    {
        if (--m_refs > 0)
            return (UInt32)m_refs;
        GCHandle.FromIntPtr(m_handle).Free();
        NativeMemory.Free(Unsafe.AsPointer(ref this));
        return 0;
    }
}
