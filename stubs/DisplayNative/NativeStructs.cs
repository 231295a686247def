// Stand-in for the native renderer's obfuscated helper structs (allocators, holders, owner types and
// placement-new tags) that the managed glue in Display (Module1, NativeObject, NativeBlock) names.
// The renderer is not rebuilt: each struct only reserves the storage the glue reads through a pointer.
using System.Runtime.InteropServices;

namespace std
{
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct aaj { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct aak { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct aal { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct acf { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct ach { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct acl { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct acn { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct acp { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct acr { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct act { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct acv { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct acx { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct acz { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct adc { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct adf { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct adh { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct adj { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct adl { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct adn { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct ads { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct adw { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct ady { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct aea { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct aec { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct aee { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct aeg { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct ajl { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct ajm { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct ajn { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct ajo { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct ajq { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct ajs { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct ajt { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct aju { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct ajv { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct ajw { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct ajx { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct ajz { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct aka { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct akb { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct akc { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct akd { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct ake { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct akf { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct akg { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct akh { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct aki { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct aow { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct aox { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct aoy { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct aoz { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct apa { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct apb { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct apc { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct auh { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct aui { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct auj { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct auk { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct aum { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct auq { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct aur { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct auz { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct ava { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct ave { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct awh { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct awo { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct awp { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct ayn { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct hd { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct nh { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct nk { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct nm { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct no { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct nr { private long data; }
    [StructLayout(LayoutKind.Sequential, Size = 16)] public struct wn { private long data; }

    public struct ag { public struct __clr_placement_new_t { } }
    public struct ah { public struct __clr_placement_new_t { } }
    public struct ai { public struct __clr_placement_new_t { } }
    public struct az { public struct __clr_placement_new_t { } }
    public struct bb { public struct __clr_placement_new_t { } }
    public struct bc { public struct __clr_placement_new_t { } }
    public struct bd { public struct __clr_placement_new_t { } }
    public struct be { public struct __clr_placement_new_t { } }
    public struct bg { public struct __clr_placement_new_t { } }
    public struct bi { public struct __clr_placement_new_t { } }
    public struct bj { public struct __clr_placement_new_t { } }
    public struct bl { public struct __clr_placement_new_t { } }
    public struct bm { public struct __clr_placement_new_t { } }
    public struct br { public struct __clr_placement_new_t { } }
    public struct bv { public struct __clr_placement_new_t { } }
    public struct bw { public struct __clr_placement_new_t { } }
    public struct cb { public struct __clr_placement_new_t { } }
    public struct cl { public struct __clr_placement_new_t { } }
    public struct cn { public struct __clr_placement_new_t { } }
    public struct cq { public struct __clr_placement_new_t { } }
    public struct db { public struct __clr_placement_new_t { } }
    public struct dh { public struct __clr_placement_new_t { } }
    public struct di { public struct __clr_placement_new_t { } }
    public struct dk { public struct __clr_placement_new_t { } }
    public struct dn { public struct __clr_placement_new_t { } }
    public struct du { public struct __clr_placement_new_t { } }
    public struct dw { public struct __clr_placement_new_t { } }
    public struct dz { public struct __clr_placement_new_t { } }
    public struct g { public struct __clr_placement_new_t { } }
    public struct l { public struct __clr_placement_new_t { } }
    public struct o { public struct __clr_placement_new_t { } }
}
