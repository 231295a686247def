// Stand-in for the native renderer's side of Module1: the allocator, the holder releases and the
// entity initialisers that the managed glue in Module1.Managed.cs, NativeObject and NativeBlock call. The
// renderer is not rebuilt: memory is taken from and given back to the process heap, a holder
// release frees the block its first 8 bytes point to, and an initialiser records the entity's id
// in the native record it is given. Nothing is drawn.
using System;
using System.Runtime.InteropServices;
using std;

internal partial class Module1
{
	/// <summary>
	/// Never returns normally: every call ends in an OverflowException carrying the message below,
	/// so code after a call to it is not reached.
	/// </summary>
	internal static void ThrowBadArrayLength()
	{
		throw new OverflowException("array too long");
	}

	/// <summary>
	/// The @ lets the keyword new serve as the method name. NativeMemory.Alloc does not clear the
	/// block, so each field must be written before it is read, and a failed allocation throws
	/// OutOfMemoryException rather than returning null.
	/// </summary>
	internal static unsafe void* @new(ulong size)
	{
		return NativeMemory.Alloc((nuint)size);
	}

	/// <summary>Large blocks; taken from the same heap as @new, so delete frees either.</summary>
	internal static unsafe void* AllocateAligned(ulong size)
	{
		return NativeMemory.Alloc((nuint)size);
	}

	internal static unsafe void delete(void* block, ulong size)
	{
		NativeMemory.Free(block);
	}

	/// <summary>Releases what a holder owns: the block its first 8 bytes point to, then clears that pointer.</summary>
	internal static unsafe void otm(awh* holder)
	{
		ReleaseHeld(holder);
	}

	private static unsafe void ReleaseHeld(void* holder)
	{
		// The holder is read as a pointer-sized slot at offset 0. The held block must come from
		// @new or AllocateAligned, since it goes back to the same heap. Setting the slot to null
		// makes a second release of the same holder free nothing, and the holder's own memory is
		// not freed.
		void** slot = (void**)holder;
		if (*slot != null)
		{
			NativeMemory.Free(*slot);
			*slot = null;
		}
	}

	/// <summary>
	/// uno, unm, unn and unp return the address of Origin, DirX, DirY and Scale inside the plane
	/// itself, not a copy. Writes through the result change the plane, and the pointer is valid
	/// only while the plane's memory is.
	/// </summary>
	internal static unsafe SelmeVex.Math.Vector3* uno(SelmeVex.Math.Plane* plane)
	{
		return &plane->Origin;
	}

	internal static unsafe SelmeVex.Math.Vector3* unm(SelmeVex.Math.Plane* plane)
	{
		return &plane->DirX;
	}

	internal static unsafe SelmeVex.Math.Vector3* unn(SelmeVex.Math.Plane* plane)
	{
		return &plane->DirY;
	}

	internal static unsafe SelmeVex.Math.Vector3* unp(SelmeVex.Math.Plane* plane)
	{
		return &plane->Scale;
	}

	/// <summary>
	/// Each Release method from here down passes its target to ReleaseHeld, so they differ only in
	/// the pointer type they accept.
	/// </summary>
	internal static unsafe void ReleaseAwh(awh* target)
	{
		ReleaseHeld(target);
	}

	internal static unsafe void ReleaseAyn(ayn* target)
	{
		ReleaseHeld(target);
	}

	internal static unsafe void ReleaseAwp(awp* target)
	{
		ReleaseHeld(target);
	}

	internal static unsafe void ReleaseAki(aki* target)
	{
		ReleaseHeld(target);
	}

	internal static unsafe void ReleaseAkh(akh* target)
	{
		ReleaseHeld(target);
	}

	internal static unsafe void ReleaseAkg(akg* target)
	{
		ReleaseHeld(target);
	}

	internal static unsafe void ReleaseAkf(akf* target)
	{
		ReleaseHeld(target);
	}

	internal static unsafe void ReleaseAke(ake* target)
	{
		ReleaseHeld(target);
	}

	internal static unsafe void ReleaseAkd(akd* target)
	{
		ReleaseHeld(target);
	}

	internal static unsafe void ReleaseAkc(akc* target)
	{
		ReleaseHeld(target);
	}

	internal static unsafe void ReleaseAkb(akb* target)
	{
		ReleaseHeld(target);
	}

	internal static unsafe void ReleaseAka(aka* target)
	{
		ReleaseHeld(target);
	}

	internal static unsafe void ReleaseAjz(ajz* target)
	{
		ReleaseHeld(target);
	}

	internal static unsafe void ReleaseAjx(ajx* target)
	{
		ReleaseHeld(target);
	}

	internal static unsafe void ReleaseAjw(ajw* target)
	{
		ReleaseHeld(target);
	}

	internal static unsafe void ReleaseAjv(ajv* target)
	{
		ReleaseHeld(target);
	}

	internal static unsafe void ReleaseAju(aju* target)
	{
		ReleaseHeld(target);
	}

	internal static unsafe void ReleaseAjt(ajt* target)
	{
		ReleaseHeld(target);
	}

	internal static unsafe void ReleaseAjs(ajs* target)
	{
		ReleaseHeld(target);
	}

	internal static unsafe void ReleaseAjq(ajq* target)
	{
		ReleaseHeld(target);
	}

	internal static unsafe void ReleaseAjo(ajo* target)
	{
		ReleaseHeld(target);
	}

	internal static unsafe void ReleaseAjn(ajn* target)
	{
		ReleaseHeld(target);
	}

	internal static unsafe void ReleaseAjm(ajm* target)
	{
		ReleaseHeld(target);
	}

	internal static unsafe void ReleaseAjl(ajl* target)
	{
		ReleaseHeld(target);
	}

	/// <summary>
	/// As with every release here, a single block is freed; pointers stored inside that block are
	/// not followed.
	/// </summary>
	internal static unsafe void ReleaseAal(aal* target)
	{
		ReleaseHeld(target);
	}

	internal static unsafe void ReleaseAak(aak* target)
	{
		ReleaseHeld(target);
	}

	internal static unsafe void ReleaseAaj(aaj* target)
	{
		ReleaseHeld(target);
	}

	/// <summary>
	/// _Obj must point at writable memory of the record's size. None of the other pointers is kept,
	/// so they need to stay live only for the call.
	/// </summary>
	internal static unsafe void InitArc(AB_Display.Entities.Arc* _Obj, uint id, AB_Display.Math.Plane* plane, double radius, AB_Display.Attributes.WireAt* attributes)
	{
		_Obj->Id = id;
	}

	/// <summary>
	/// The overload with start and end angles makes the same id write as the full-circle one above.
	/// </summary>
	internal static unsafe void InitArc(AB_Display.Entities.Arc* _Obj, uint id, AB_Display.Math.Plane* plane, double radius, double startAngle, double endAngle, AB_Display.Attributes.WireAt* attributes)
	{
		_Obj->Id = id;
	}

	internal static unsafe void InitArrow(AB_Display.Entities.Arrow* _Obj, uint id, AB_Display.Math.Vector3* from, AB_Display.Math.Vector3* to, AB_Display.Attributes.ArrowAt* attributes)
	{
		_Obj->Id = id;
	}

	/// <summary>
	/// Both InitBlock overloads store the id the same way, and neither keeps the items pointer past
	/// the call.
	/// </summary>
	internal static unsafe void InitBlock(AB_Display.Entities.Block* _Obj, uint id, nr* items)
	{
		_Obj->Id = id;
	}

	internal static unsafe void InitBlock(AB_Display.Entities.Block* _Obj, uint id, nr* items, AB_Display.Attributes.WireAt* attributes)
	{
		_Obj->Id = id;
	}

	internal static unsafe void InitCircleFill(AB_Display.Entities.CircleFill* _Obj, uint id, AB_Display.Math.Plane* plane, double radius, AB_Display.Attributes.FillAt* attributes)
	{
		_Obj->Id = id;
	}

	internal static unsafe void InitEdge(AB_Display.Entities.Edge* _Obj, uint id, no* points, AB_Display.Attributes.WireAt* attributes)
	{
		_Obj->Id = id;
	}

	/// <summary>
	/// Whatever its name suggests, this sets up a Face record the same way the Init methods do.
	/// </summary>
	internal static unsafe void FaceAtUpdate(AB_Display.Entities.Face* _Obj, uint id, AB_Display.Math.VertexData* vertices, AB_Display.Attributes.FaceAt* attributes)
	{
		_Obj->Id = id;
	}

	internal static unsafe void InitFill(AB_Display.Entities.Fill* _Obj, uint id, AB_Display.Math.VertexData* vertices, AB_Display.Attributes.FillAt* attributes)
	{
		_Obj->Id = id;
	}

	internal static unsafe void InitGridQuad(AB_Display.Entities.GridQuad* _Obj, uint id, AB_Display.Math.Vector3* origin, AB_Display.Math.VertexData* vertices, AB_Display.Attributes.GridAt* attributes)
	{
		_Obj->Id = id;
	}

	/// <summary>
	/// The text pointer is not held after the call, so the caller still owns the text it points to.
	/// </summary>
	internal static unsafe void InitGridText(AB_Display.Entities.GridText* _Obj, uint id, hd* text, AB_Display.Math.Vector3* position, double size, AB_Display.Attributes.GridTextAt* attributes)
	{
		_Obj->Id = id;
	}

	internal static unsafe void InitLabel(AB_Display.Entities.Label* _Obj, uint id, AB_Display.Math.Vector3* anchor, hd* text, AB_Display.Math.Vector3* offset, double size, AB_Display.Attributes.ScreenTextAt* attributes)
	{
		_Obj->Id = id;
	}

	internal static unsafe void InitLight(AB_Display.Entities.Light* _Obj, uint id, AB_Display.Math.Plane* plane, double first, double second, double third, AB_Display.Attributes.ColorAt* attributes)
	{
		_Obj->Id = id;
	}

	internal static unsafe void InitLightMapQuadMesh(AB_Display.Entities.LightMap_QuadMesh* _Obj, uint id, uint count, AB_Display.Math.VertexData* vertices, AB_Display.Attributes.ColorAt* attributes)
	{
		_Obj->Id = id;
	}

	/// <summary>
	/// InitPoint and the rest below follow the same rule: a single uint write to the record's Id
	/// field, so calling twice on one record keeps the later id.
	/// </summary>
	internal static unsafe void InitPoint(AB_Display.Entities.Point* _Obj, uint id, AB_Display.Math.Vector3* position, AB_Display.Attributes.PointAt* attributes)
	{
		_Obj->Id = id;
	}

	internal static unsafe void InitPolyLine(AB_Display.Entities.PolyLine* _Obj, uint id, no* points, AB_Display.Attributes.WireAt* attributes)
	{
		_Obj->Id = id;
	}

	internal static unsafe void InitQuadMesh(AB_Display.Entities.QuadMesh* _Obj, uint id, AB_Display.Math.VertexData* vertices, AB_Display.Attributes.ColorAt* attributes)
	{
		_Obj->Id = id;
	}

	internal static unsafe void InitScreenText(AB_Display.Entities.ScreenText* _Obj, uint id, hd* text, AB_Display.Math.Vector3* position, double size, AB_Display.Attributes.ScreenTextAt* attributes)
	{
		_Obj->Id = id;
	}

	internal static unsafe void InitScreenTextFill(AB_Display.Entities.ScreenTextFill* _Obj, uint id, hd* text, AB_Display.Math.Vector3* position, double size, AB_Display.Attributes.ScreenTextAt* attributes)
	{
		_Obj->Id = id;
	}

	/// <summary>
	/// Neither the points nor the knots are copied, and the caller keeps ownership of both.
	/// </summary>
	internal static unsafe void InitSpline(AB_Display.Entities.Spline* _Obj, uint id, no* points, nm* knots, AB_Display.Attributes.WireAt* attributes)
	{
		_Obj->Id = id;
	}

	internal static unsafe void InitSsFill(AB_Display.Entities.SS_Fill* _Obj, uint id, AB_Display.Math.VertexData* vertices, AB_Display.Attributes.FillAt* attributes)
	{
		_Obj->Id = id;
	}

	internal static unsafe void InitSsPolyLine(AB_Display.Entities.SS_PolyLine* _Obj, uint id, no* points, AB_Display.Attributes.WireAt* attributes)
	{
		_Obj->Id = id;
	}

	internal static unsafe void InitSsText(AB_Display.Entities.SS_Text* _Obj, uint id, hd* text, AB_Display.Math.Vector3* position, double size, AB_Display.Attributes.ScreenTextAt* attributes)
	{
		_Obj->Id = id;
	}

	/// <summary>
	/// InitText and InitTextFill take the same arguments and leave the same result in their
	/// records.
	/// </summary>
	internal static unsafe void InitText(AB_Display.Entities.Text* _Obj, uint id, hd* text, AB_Display.Math.Plane* plane, double first, double second, AB_Display.Attributes.TextAt* attributes)
	{
		_Obj->Id = id;
	}

	internal static unsafe void InitTextFill(AB_Display.Entities.TextFill* _Obj, uint id, hd* text, AB_Display.Math.Plane* plane, double first, double second, AB_Display.Attributes.TextAt* attributes)
	{
		_Obj->Id = id;
	}
}
