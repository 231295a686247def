/*
 * Connects native display structures to managed code. It provides typed array allocation with a
 * count cap and a size split, pointer pass-through and cast helpers, and placement helpers that
 * let entities be built in storage the caller already holds. It also provides release forwarders
 * and turns native error codes into managed exceptions. Every allocator follows the same order:
 * check the count, compute the byte size, then return null for zero bytes, call AllocateAligned
 * for 4096 bytes or more, or call @new below that. Each Create method dereferences its scalar
 * arguments and hands the rest to a matching Init routine. Error handlers reach native code as a
 * GCHandle value stored in a LongHandle: AllocErrorHandle writes it, GetErrorHandler reads it, and
 * FreeErrorHandle releases it and zeroes the slot.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using std;

internal partial class Module1
{
	/// <summary>
	/// Returns its argument unchanged. Like every Pass method here, it only gives a pointer a typed
	/// path through a call: there is no copy, no check and no change of ownership.
	/// </summary>
	internal static unsafe int* PassIntPointer(int* _Ptr)
	{
		return _Ptr;
	}

	internal static unsafe float* AllocateFloatArray(auq* _Al, ulong* _Count)
	{
		ulong byteCount;
		ulong count = *_Count;
		void* memory;
		// This cap is the largest count whose product with 4 still fits in a ulong
		// (4611686018427387903 × 4 = 18446744073709551612). The check therefore has to come before
		// the multiplication, or a huge count would wrap around to a small byte size.
		if (count > 4611686018427387903UL)
		{
			Module1.ThrowBadArrayLength();
		}
		byteCount = count * 4UL;
		// A zero-byte request yields a null pointer rather than a zero-length block, so callers
		// must accept null as the result for an empty array.
		if (byteCount == 0UL)
		{
			memory = (void*)0;
		}
		else if (byteCount >= 4096UL)
		{
			memory = Module1.AllocateAligned(byteCount);
		}
		else
		{
			memory = Module1.@new(byteCount);
		}
		return (float*)memory;
	}

	/// <summary>
	/// Reads the float pointer stored at _It, so _It itself must point to readable storage.
	/// </summary>
	internal static unsafe float* DerefFloatPointer(float** _It)
	{
		return *_It;
	}

	internal static unsafe auq* PassAllocatorPointer(auq* _Arg)
	{
		return _Arg;
	}

	internal static unsafe float** PassFloatPointerPointer(float** _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Has an empty body: target and whatever it points to are left untouched.
	/// </summary>
	internal static unsafe void ReleaseAva(ava* target)
	{
	}

	internal static unsafe void ReleaseAuz(auz* target)
	{
	}

	/// <summary>
	/// Changes only the static type of the address; the pointee is not converted or copied.
	/// </summary>
	internal static unsafe auq* CastToAllocatorPointer(aur* allocator)
	{
		return (auq*)allocator;
	}

	/// <summary>
	/// Returns the same cap that AllocateFloatArray and AllocateFloatCount enforce. A caller that
	/// stays at or below this value never reaches the ThrowBadArrayLength branch in those methods.
	/// </summary>
	internal static unsafe ulong MaxFloatArrayCount(auq* allocator)
	{
		return 4611686018427387903L;
	}

	/// <summary>
	/// Returns the cap for eight-byte elements, the same value that AllocateDoubleArray checks.
	/// </summary>
	internal static unsafe ulong MaxAuiArrayCount(aui* allocator)
	{
		return 2305843009213693951L;
	}

	/// <summary>
	/// Returns the cap for four-byte elements, the same value as MaxFloatArrayCount.
	/// </summary>
	internal static unsafe ulong MaxAujArrayCount(auj* allocator)
	{
		return 4611686018427387903L;
	}

	internal static unsafe auq* CastToAllocatorAuq(auh* allocator)
	{
		return (auq*)allocator;
	}

	internal static unsafe auq* PassAllocatorValue(auq* allocator)
	{
		return allocator;
	}

	/// <summary>
	/// Copies one float from value into _Obj. Both pointers are dereferenced, so neither may be
	/// null.
	/// </summary>
	internal static unsafe void AssignFloat(float* _Obj, float* value)
	{
		*_Obj = *value;
	}

	internal static unsafe float* PassFloatPointer(float* _Ptr)
	{
		return _Ptr;
	}

	/// <summary>
	/// The allocator argument is not read; the copy is the same one AssignFloat performs.
	/// </summary>
	internal static unsafe void AssignFloatWithAllocator(auq* allocator, float* _Ptr, float* value)
	{
		*_Ptr = *value;
	}

	internal static unsafe AB_Display.Math.Vector2* PassVector2Pointer(AB_Display.Math.Vector2* _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Copies one double through the pointers; the allocator argument plays no part.
	/// </summary>
	internal static unsafe void AssignDouble(auk* allocator, double* _Ptr, double* value)
	{
		*_Ptr = *value;
	}

	internal static unsafe AB_Display.Math.Vector3* PassVector3Pointer(AB_Display.Math.Vector3* _Arg)
	{
		return _Arg;
	}

	internal static unsafe AB_Display.Math.ColorRGBA* PassColorRgbaPointer(AB_Display.Math.ColorRGBA* _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Copies one int through the pointers; the allocator argument plays no part.
	/// </summary>
	internal static unsafe void AssignInt(aum* allocator, int* _Ptr, int* value)
	{
		*_Ptr = *value;
	}

	internal static unsafe float* PassFloatPointerAlt(float* _Arg)
	{
		return _Arg;
	}

	internal static unsafe double* AllocateDoubleArray(auk* _Al, ulong* _Count)
	{
		ulong byteCount;
		ulong count = *_Count;
		void* memory;
		if (count > 2305843009213693951UL)
		{
			Module1.ThrowBadArrayLength();
		}
		byteCount = count * 8UL;
		if (byteCount == 0UL)
		{
			memory = (void*)0;
		}
		else if (byteCount >= 4096UL)
		{
			memory = Module1.AllocateAligned(byteCount);
		}
		else
		{
			memory = Module1.@new(byteCount);
		}
		return (double*)memory;
	}

	internal static unsafe int* AllocateIntArray(aum* _Al, ulong* _Count)
	{
		ulong byteCount;
		ulong count = *_Count;
		void* memory;
		if (count > 4611686018427387903UL)
		{
			Module1.ThrowBadArrayLength();
		}
		byteCount = count * 4UL;
		if (byteCount == 0UL)
		{
			memory = (void*)0;
		}
		else if (byteCount >= 4096UL)
		{
			memory = Module1.AllocateAligned(byteCount);
		}
		else
		{
			memory = Module1.@new(byteCount);
		}
		return (int*)memory;
	}

	/// <summary>
	/// Has an empty body, so calling it has no effect on target.
	/// </summary>
	internal static unsafe void ReleaseAve(ave* target)
	{
	}

	internal static unsafe auq* CastToAllocatorAur(aur* allocator)
	{
		return (auq*)allocator;
	}

	/// <summary>
	/// Matches the cap that AllocateDoubleArray and AllocateDoubleCount check before multiplying by
	/// 8.
	/// </summary>
	internal static unsafe ulong MaxDoubleArrayCount(auk* allocator)
	{
		return 2305843009213693951L;
	}

	/// <summary>
	/// Matches the cap that AllocateIntArray and AllocateIntCount check before multiplying by 4.
	/// </summary>
	internal static unsafe ulong MaxIntArrayCount(aum* allocator)
	{
		return 4611686018427387903L;
	}

	/// <summary>
	/// Does nothing with the range. Neither first nor last is dereferenced, so any pointer values
	/// are accepted.
	/// </summary>
	internal static unsafe void NoOpFloatRange(auh* allocator, float* first, float* last)
	{
	}

	/// <summary>
	/// Takes the count by value rather than through a pointer. Otherwise it matches
	/// AllocateFloatArray: the cap is checked before the multiply, zero gives null, and the
	/// 4096-byte split decides the allocator.
	/// </summary>
	internal static unsafe float* AllocateFloatCount(auq* allocator, ulong _Count)
	{
		void* memory;
		if (_Count > 4611686018427387903UL)
		{
			Module1.ThrowBadArrayLength();
		}
		ulong byteCount = _Count * 4UL;
		if (byteCount == 0UL)
		{
			memory = (void*)0;
		}
		else if (byteCount >= 4096UL)
		{
			memory = Module1.AllocateAligned(byteCount);
		}
		else
		{
			memory = Module1.@new(byteCount);
		}
		return (float*)memory;
	}

	internal static unsafe float* PassFloatValue(float* _Val)
	{
		return _Val;
	}

	/// <summary>
	/// Has an empty body: neither pointer is read or written, so *_Val is not moved by *_Off.
	/// </summary>
	internal static unsafe void NoOpDoubleOffset(double** _Val, long* _Off)
	{
	}

	/// <summary>
	/// Has an empty body for int pointers; *_Val keeps its value whatever *_Off holds.
	/// </summary>
	internal static unsafe void NoOpIntOffset(int** _Val, long* _Off)
	{
	}

	/// <summary>
	/// Dereferences _Val and returns the float pointer stored there.
	/// </summary>
	internal static unsafe float* DerefFloatPointerValue(float** _Val)
	{
		return *_Val;
	}

	/// <summary>
	/// Copies one float through the pointers; the allocator argument is not read.
	/// </summary>
	internal static unsafe void AssignFloatAt(auq* allocator, float* _Ptr, float* value)
	{
		*_Ptr = *value;
	}

	/// <summary>
	/// Computes only the byte size, behind the same cap check, so the result cannot wrap around.
	/// For example, 10 floats give 40 bytes and 0 gives 0.
	/// </summary>
	internal static unsafe ulong ByteSizeOfFloats(ulong _Count)
	{
		if (_Count > 4611686018427387903UL)
		{
			Module1.ThrowBadArrayLength();
		}
		return _Count * 4UL;
	}

	/// <summary>
	/// The by-value double allocator. A count of 0 gives null, and 600 gives 4800 bytes on the
	/// aligned path.
	/// </summary>
	internal static unsafe double* AllocateDoubleCount(auk* allocator, ulong _Count)
	{
		void* memory;
		if (_Count > 2305843009213693951UL)
		{
			Module1.ThrowBadArrayLength();
		}
		ulong byteCount = _Count * 8UL;
		if (byteCount == 0UL)
		{
			memory = (void*)0;
		}
		else if (byteCount >= 4096UL)
		{
			memory = Module1.AllocateAligned(byteCount);
		}
		else
		{
			memory = Module1.@new(byteCount);
		}
		return (double*)memory;
	}

	/// <summary>
	/// The by-value int allocator, with the same outcomes as AllocateIntArray; for example, 2000
	/// ints give 8000 bytes via AllocateAligned.
	/// </summary>
	internal static unsafe int* AllocateIntCount(aum* allocator, ulong _Count)
	{
		void* memory;
		if (_Count > 4611686018427387903UL)
		{
			Module1.ThrowBadArrayLength();
		}
		ulong byteCount = _Count * 4UL;
		if (byteCount == 0UL)
		{
			memory = (void*)0;
		}
		else if (byteCount >= 4096UL)
		{
			memory = Module1.AllocateAligned(byteCount);
		}
		else
		{
			memory = Module1.@new(byteCount);
		}
		return (int*)memory;
	}

	/// <summary>
	/// Has an empty body for float pointers, matching the double and int offset helpers.
	/// </summary>
	internal static unsafe void NoOpFloatOffset(float** _Val, long* _Off)
	{
	}

	internal static unsafe float** PassFloatPointerPointerAlt(float** _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Placement helper that returns _Where unchanged and does not consult size, so the object ends
	/// up in memory the caller already owns. The tag type only chooses among the overloads.
	/// </summary>
	internal static unsafe void* PlaceAt(ulong size, void* _Where, g.__clr_placement_new_t tag)
	{
		return _Where;
	}

	/// <summary>
	/// Forwards to ReleaseAjl. The address is unchanged; only its static type differs.
	/// </summary>
	internal static unsafe void ReleaseAeg(aeg* target)
	{
		Module1.ReleaseAjl((ajl*)target);
	}

	internal static unsafe uint* PassUintPointer(uint* _Arg)
	{
		return _Arg;
	}

	internal static unsafe AB_Display.Math.Plane* PassPlanePointer(AB_Display.Math.Plane* _Arg)
	{
		return _Arg;
	}

	internal static unsafe AB_Display.Attributes.WireAt* PassWireAtPointer(AB_Display.Attributes.WireAt* _Arg)
	{
		return _Arg;
	}

	internal static unsafe AB_Display.Entities.Arc* PassArcPointer(AB_Display.Entities.Arc* _Val)
	{
		return _Val;
	}

	internal static unsafe aeg* PassAegPointer(aeg* _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Dereferences id and radius so that InitArc receives them by value, while plane and
	/// attributes stay pointers. _Obj must already point to storage for an Arc.
	/// </summary>
	internal static unsafe void CreateArc(AB_Display.Entities.Arc* _Obj, uint* id, AB_Display.Math.Plane* plane, double* radius, AB_Display.Attributes.WireAt* attributes)
	{
		Module1.InitArc(_Obj, *id, plane, *radius, attributes);
	}

	/// <summary>
	/// Works like CreateArc but also passes the start and end angles by value, which selects the
	/// InitArc overload that takes an extent.
	/// </summary>
	internal static unsafe void CreateArcWithExtent(AB_Display.Entities.Arc* _Obj, uint* id, AB_Display.Math.Plane* plane, double* radius, double* startAngle, double* endAngle, AB_Display.Attributes.WireAt* attributes)
	{
		Module1.InitArc(_Obj, *id, plane, *radius, *startAngle, *endAngle, attributes);
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, dw.__clr_placement_new_t tag)
	{
		return _Where;
	}

	internal static unsafe void ReleaseAee(aee* target)
	{
		Module1.ReleaseAjm((ajm*)target);
	}

	internal static unsafe AB_Display.Attributes.ArrowAt* PassArrowAtPointer(AB_Display.Attributes.ArrowAt* _Arg)
	{
		return _Arg;
	}

	internal static unsafe AB_Display.Entities.Arrow* PassArrowPointer(AB_Display.Entities.Arrow* _Val)
	{
		return _Val;
	}

	internal static unsafe aee* PassAeePointer(aee* _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Passes id by value and the two end vectors and the attributes as pointers to InitArrow.
	/// </summary>
	internal static unsafe void CreateArrow(AB_Display.Entities.Arrow* _Obj, uint* id, AB_Display.Math.Vector3* from, AB_Display.Math.Vector3* to, AB_Display.Attributes.ArrowAt* attributes)
	{
		Module1.InitArrow(_Obj, *id, from, to, attributes);
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, cl.__clr_placement_new_t tag)
	{
		return _Where;
	}

	/// <summary>
	/// Reinterprets target and hands it to ReleaseAki, the same forwarding pattern every non-empty
	/// Release method here follows.
	/// </summary>
	internal static unsafe void ReleaseAec(aec* target)
	{
		Module1.ReleaseAki((aki*)target);
	}

	internal static unsafe void ReleaseAea(aea* target)
	{
		Module1.ReleaseAal((aal*)target);
	}

	internal static unsafe aea* PassAeaPointer(aea* _Arg)
	{
		return _Arg;
	}

	internal static unsafe AB_Display.Entities.AssemblyInstance* PassAssemblyInstancePointer(AB_Display.Entities.AssemblyInstance* _Val)
	{
		return _Val;
	}

	internal static unsafe aec* PassAecPointer(aec* _Arg)
	{
		return _Arg;
	}

	internal static unsafe aea* PassAeaPointerAlt(aea* _Arg)
	{
		return _Arg;
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, ai.__clr_placement_new_t tag)
	{
		return _Where;
	}

	internal static unsafe nr* PassNrPointer(nr* _Arg)
	{
		return _Arg;
	}

	internal static unsafe AB_Display.Entities.Block* PassBlockPointer(AB_Display.Entities.Block* _Val)
	{
		return _Val;
	}

	/// <summary>
	/// Builds a Block from an id and an nr item container. CreateBlockWithWire adds wire attributes
	/// through the other InitBlock overload.
	/// </summary>
	internal static unsafe void CreateBlock(AB_Display.Entities.Block* _Obj, uint* id, nr* items)
	{
		Module1.InitBlock(_Obj, *id, items);
	}

	internal static unsafe void CreateBlockWithWire(AB_Display.Entities.Block* _Obj, uint* id, nr* items, AB_Display.Attributes.WireAt* attributes)
	{
		Module1.InitBlock(_Obj, *id, items, attributes);
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, l.__clr_placement_new_t tag)
	{
		return _Where;
	}

	internal static unsafe void ReleaseAdy(ady* target)
	{
		Module1.ReleaseAjn((ajn*)target);
	}

	internal static unsafe AB_Display.Entities.BlockInstance* PassBlockInstancePointer(AB_Display.Entities.BlockInstance* _Val)
	{
		return _Val;
	}

	internal static unsafe ady* PassAdyPointer(ady* _Arg)
	{
		return _Arg;
	}

	internal static unsafe AB_Display.Attributes.WireAt* PassWireAtPointerAlt(AB_Display.Attributes.WireAt* _Arg)
	{
		return _Arg;
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, cb.__clr_placement_new_t tag)
	{
		return _Where;
	}

	internal static unsafe void ReleaseAdw(adw* target)
	{
		Module1.ReleaseAjo((ajo*)target);
	}

	internal static unsafe AB_Display.Attributes.FillAt* PassFillAtPointer(AB_Display.Attributes.FillAt* _Arg)
	{
		return _Arg;
	}

	internal static unsafe AB_Display.Entities.CircleFill* PassCircleFillPointer(AB_Display.Entities.CircleFill* _Val)
	{
		return _Val;
	}

	internal static unsafe adw* PassAdwPointer(adw* _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Passes id and radius by value and keeps the plane and fill attributes as pointers when
	/// calling InitCircleFill.
	/// </summary>
	internal static unsafe void CreateCircleFill(AB_Display.Entities.CircleFill* _Obj, uint* id, AB_Display.Math.Plane* plane, double* radius, AB_Display.Attributes.FillAt* attributes)
	{
		Module1.InitCircleFill(_Obj, *id, plane, *radius, attributes);
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, az.__clr_placement_new_t tag)
	{
		return _Where;
	}

	internal static unsafe void ReleaseAds(ads* target)
	{
		Module1.ReleaseAjq((ajq*)target);
	}

	internal static unsafe no* PassNoPointer(no* _Arg)
	{
		return _Arg;
	}

	internal static unsafe AB_Display.Entities.Edge* PassEdgePointer(AB_Display.Entities.Edge* _Val)
	{
		return _Val;
	}

	internal static unsafe ads* PassAdsPointer(ads* _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Passes the point container as an no pointer. PolyLine and SS_PolyLine take the same argument
	/// type.
	/// </summary>
	internal static unsafe void CreateEdge(AB_Display.Entities.Edge* _Obj, uint* id, no* points, AB_Display.Attributes.WireAt* attributes)
	{
		Module1.InitEdge(_Obj, *id, points, attributes);
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, bw.__clr_placement_new_t tag)
	{
		return _Where;
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, dh.__clr_placement_new_t tag)
	{
		return _Where;
	}

	internal static unsafe void ReleaseNh(nh* target)
	{
		Module1.ReleaseAjs((ajs*)target);
	}

	internal static unsafe AB_Display.Math.VertexData* PassVertexDataPointer(AB_Display.Math.VertexData* _Arg)
	{
		return _Arg;
	}

	internal static unsafe AB_Display.Attributes.FaceAt* PassFaceAtPointer(AB_Display.Attributes.FaceAt* _Arg)
	{
		return _Arg;
	}

	internal static unsafe AB_Display.Entities.Face* PassFacePointer(AB_Display.Entities.Face* _Val)
	{
		return _Val;
	}

	internal static unsafe nh* PassNhPointer(nh* _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Forwards to FaceAtUpdate rather than an Init routine, passing id by value and the vertices
	/// and attributes by pointer.
	/// </summary>
	internal static unsafe void CreateFace(AB_Display.Entities.Face* _Obj, uint* id, AB_Display.Math.VertexData* vertices, AB_Display.Attributes.FaceAt* attributes)
	{
		Module1.FaceAtUpdate(_Obj, *id, vertices, attributes);
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, di.__clr_placement_new_t tag)
	{
		return _Where;
	}

	internal static unsafe void ReleaseAdn(adn* target)
	{
		Module1.ReleaseAak((aak*)target);
	}

	internal static unsafe AB_Display.Entities.Fill* PassFillPointer(AB_Display.Entities.Fill* _Val)
	{
		return _Val;
	}

	internal static unsafe adn* PassAdnPointer(adn* _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Passes the vertex data and fill attributes as pointers to InitFill.
	/// </summary>
	internal static unsafe void CreateFill(AB_Display.Entities.Fill* _Obj, uint* id, AB_Display.Math.VertexData* vertices, AB_Display.Attributes.FillAt* attributes)
	{
		Module1.InitFill(_Obj, *id, vertices, attributes);
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, cq.__clr_placement_new_t tag)
	{
		return _Where;
	}

	internal static unsafe void ReleaseAdl(adl* target)
	{
		Module1.ReleaseAjt((ajt*)target);
	}

	internal static unsafe AB_Display.Attributes.GridAt* PassGridAtPointer(AB_Display.Attributes.GridAt* _Arg)
	{
		return _Arg;
	}

	internal static unsafe AB_Display.Entities.GridQuad* PassGridQuadPointer(AB_Display.Entities.GridQuad* _Val)
	{
		return _Val;
	}

	internal static unsafe adl* PassAdlPointer(adl* _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Passes the origin vector and vertex data as pointers, with id dereferenced, to InitGridQuad.
	/// </summary>
	internal static unsafe void CreateGridQuad(AB_Display.Entities.GridQuad* _Obj, uint* id, AB_Display.Math.Vector3* origin, AB_Display.Math.VertexData* vertices, AB_Display.Attributes.GridAt* attributes)
	{
		Module1.InitGridQuad(_Obj, *id, origin, vertices, attributes);
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, bl.__clr_placement_new_t tag)
	{
		return _Where;
	}

	/// <summary>
	/// Reads the first pointer-sized field of block as the RenderService pointer, so block must be
	/// non-null and that field must already be set.
	/// </summary>
	internal static unsafe AB_Display.RenderService.RenderService* GetRenderService(NativeBlock* block)
	{
		return *(AB_Display.RenderService.RenderService**)block;
	}

	internal static unsafe void ReleaseAwc(NativeBlock* block)
	{
		Module1.ReleaseAwh((awh*)block);
	}

	internal static unsafe void ReleaseAdj(adj* target)
	{
		Module1.ReleaseAju((aju*)target);
	}

	/// <summary>
	/// Runs ReleaseAwh on the block, then frees its 16-byte allocation only when bit 0 of flags is
	/// set. For example, flags 1 or 3 free it, while 0 or 2 only release it. The same address is
	/// returned either way, so after a free it must not be dereferenced.
	/// </summary>
	internal static unsafe void* DestroyRenderService(NativeBlock* block, uint flags)
	{
		Module1.ReleaseAwh((awh*)block);
		if ((flags & 1) != 0)
		{
			Module1.delete(block, 16L);
		}
		return block;
	}

	internal static unsafe AB_Display.Attributes.GridTextAt* PassGridTextAtPointer(AB_Display.Attributes.GridTextAt* _Arg)
	{
		return _Arg;
	}

	internal static unsafe AB_Display.Entities.GridText* PassGridTextPointer(AB_Display.Entities.GridText* _Val)
	{
		return _Val;
	}

	internal static unsafe adj* PassAdjPointer(adj* _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Performs the same first-field read as GetRenderService, but from an awh-typed holder.
	/// </summary>
	internal static unsafe AB_Display.RenderService.RenderService* GetRenderServiceFromAwh(awh* holder)
	{
		return *(AB_Display.RenderService.RenderService**)holder;
	}

	/// <summary>
	/// Dereferences id and size and passes the text, position and attributes by pointer to
	/// InitGridText.
	/// </summary>
	internal static unsafe void CreateGridText(AB_Display.Entities.GridText* _Obj, uint* id, hd* text, AB_Display.Math.Vector3* position, double* size, AB_Display.Attributes.GridTextAt* attributes)
	{
		Module1.InitGridText(_Obj, *id, text, position, *size, attributes);
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, bd.__clr_placement_new_t tag)
	{
		return _Where;
	}

	internal static unsafe void ReleaseAdc(adc* target)
	{
		Module1.ReleaseAjx((ajx*)target);
	}

	internal static unsafe wn* PassWnPointer(wn* _Arg)
	{
		return _Arg;
	}

	internal static unsafe AB_Display.Entities.Point* PassPointPointer(AB_Display.Entities.Point* _Val)
	{
		return _Val;
	}

	internal static unsafe adc* PassAdcPointer(adc* _Arg)
	{
		return _Arg;
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, ag.__clr_placement_new_t tag)
	{
		return _Where;
	}

	internal static unsafe void ReleaseAdh(adh* target)
	{
		Module1.ReleaseAjv((ajv*)target);
	}

	internal static unsafe AB_Display.Attributes.ScreenTextAt* PassScreenTextAtPointer(AB_Display.Attributes.ScreenTextAt* _Arg)
	{
		return _Arg;
	}

	internal static unsafe AB_Display.Entities.Label* PassLabelPointer(AB_Display.Entities.Label* _Val)
	{
		return _Val;
	}

	internal static unsafe adh* PassAdhPointer(adh* _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Keeps the anchor and offset vectors as pointers and passes id and size by value to
	/// InitLabel.
	/// </summary>
	internal static unsafe void CreateLabel(AB_Display.Entities.Label* _Obj, uint* id, AB_Display.Math.Vector3* anchor, hd* text, AB_Display.Math.Vector3* offset, double* size, AB_Display.Attributes.ScreenTextAt* attributes)
	{
		Module1.InitLabel(_Obj, *id, anchor, text, offset, *size, attributes);
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, bg.__clr_placement_new_t tag)
	{
		return _Where;
	}

	internal static unsafe void ReleaseAwo(awo* target)
	{
		Module1.ReleaseAwp((awp*)target);
	}

	internal static unsafe double* PassDoublePointer(double* _Arg)
	{
		return _Arg;
	}

	internal static unsafe AB_Display.Attributes.ColorAt* PassColorAtPointer(AB_Display.Attributes.ColorAt* _Arg)
	{
		return _Arg;
	}

	internal static unsafe AB_Display.Entities.Light* PassLightPointer(AB_Display.Entities.Light* _Val)
	{
		return _Val;
	}

	internal static unsafe awo* PassAwoPointer(awo* _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Dereferences the three doubles and passes them in the order first, second, third, after the
	/// plane.
	/// </summary>
	internal static unsafe void CreateLight(AB_Display.Entities.Light* _Obj, uint* id, AB_Display.Math.Plane* plane, double* first, double* second, double* third, AB_Display.Attributes.ColorAt* attributes)
	{
		Module1.InitLight(_Obj, *id, plane, *first, *second, *third, attributes);
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, dn.__clr_placement_new_t tag)
	{
		return _Where;
	}

	internal static unsafe void ReleaseAdf(adf* target)
	{
		Module1.ReleaseAjw((ajw*)target);
	}

	internal static unsafe AB_Display.Entities.LightMap_QuadMesh* PassLightMapQuadMeshPointer(AB_Display.Entities.LightMap_QuadMesh* _Val)
	{
		return _Val;
	}

	internal static unsafe adf* PassAdfPointer(adf* _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Dereferences both id and count as uint values before calling InitLightMapQuadMesh.
	/// </summary>
	internal static unsafe void CreateLightMapQuadMesh(AB_Display.Entities.LightMap_QuadMesh* _Obj, uint* id, uint* count, AB_Display.Math.VertexData* vertices, AB_Display.Attributes.ColorAt* attributes)
	{
		Module1.InitLightMapQuadMesh(_Obj, *id, *count, vertices, attributes);
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, bi.__clr_placement_new_t tag)
	{
		return _Where;
	}

	internal static unsafe AB_Display.Attributes.PointAt* PassPointAtPointer(AB_Display.Attributes.PointAt* _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Passes the position vector and point attributes as pointers to InitPoint.
	/// </summary>
	internal static unsafe void CreatePoint(AB_Display.Entities.Point* _Obj, uint* id, AB_Display.Math.Vector3* position, AB_Display.Attributes.PointAt* attributes)
	{
		Module1.InitPoint(_Obj, *id, position, attributes);
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, o.__clr_placement_new_t tag)
	{
		return _Where;
	}

	internal static unsafe AB_Display.Entities.PolyLine* PassPolyLinePointer(AB_Display.Entities.PolyLine* _Val)
	{
		return _Val;
	}

	/// <summary>
	/// Passes the points and wire attributes to InitPolyLine with the same shape as CreateEdge.
	/// </summary>
	internal static unsafe void CreatePolyLine(AB_Display.Entities.PolyLine* _Obj, uint* id, no* points, AB_Display.Attributes.WireAt* attributes)
	{
		Module1.InitPolyLine(_Obj, *id, points, attributes);
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, db.__clr_placement_new_t tag)
	{
		return _Where;
	}

	internal static unsafe void ReleaseAcz(acz* target)
	{
		Module1.ReleaseAjz((ajz*)target);
	}

	internal static unsafe AB_Display.Entities.QuadMesh* PassQuadMeshPointer(AB_Display.Entities.QuadMesh* _Val)
	{
		return _Val;
	}

	internal static unsafe acz* PassAczPointer(acz* _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Passes the vertex data and color attributes to InitQuadMesh.
	/// </summary>
	internal static unsafe void CreateQuadMesh(AB_Display.Entities.QuadMesh* _Obj, uint* id, AB_Display.Math.VertexData* vertices, AB_Display.Attributes.ColorAt* attributes)
	{
		Module1.InitQuadMesh(_Obj, *id, vertices, attributes);
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, dk.__clr_placement_new_t tag)
	{
		return _Where;
	}

	internal static unsafe void ReleaseAcx(acx* target)
	{
		Module1.ReleaseAka((aka*)target);
	}

	internal static unsafe AB_Display.Entities.ScreenText* PassScreenTextPointer(AB_Display.Entities.ScreenText* _Val)
	{
		return _Val;
	}

	internal static unsafe acx* PassAcxPointer(acx* _Arg)
	{
		return _Arg;
	}

	internal static unsafe void CreateScreenText(AB_Display.Entities.ScreenText* _Obj, uint* id, hd* text, AB_Display.Math.Vector3* position, double* size, AB_Display.Attributes.ScreenTextAt* attributes)
	{
		// Dereferences id and size; the text, position and attributes stay pointers.
		Module1.InitScreenText(_Obj, *id, text, position, *size, attributes);
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, bj.__clr_placement_new_t tag)
	{
		return _Where;
	}

	internal static unsafe void ReleaseAcv(acv* target)
	{
		Module1.ReleaseAkb((akb*)target);
	}

	internal static unsafe AB_Display.Entities.ScreenTextFill* PassScreenTextFillPointer(AB_Display.Entities.ScreenTextFill* _Val)
	{
		return _Val;
	}

	internal static unsafe acv* PassAcvPointer(acv* _Arg)
	{
		return _Arg;
	}

	internal static unsafe void CreateScreenTextFill(AB_Display.Entities.ScreenTextFill* _Obj, uint* id, hd* text, AB_Display.Math.Vector3* position, double* size, AB_Display.Attributes.ScreenTextAt* attributes)
	{
		// Matches CreateScreenText but calls InitScreenTextFill.
		Module1.InitScreenTextFill(_Obj, *id, text, position, *size, attributes);
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, be.__clr_placement_new_t tag)
	{
		return _Where;
	}

	internal static unsafe void ReleaseAct(act* target)
	{
		Module1.ReleaseAkc((akc*)target);
	}

	internal static unsafe nm* PassNmPointer(nm* _Arg)
	{
		return _Arg;
	}

	internal static unsafe AB_Display.Entities.Spline* PassSplinePointer(AB_Display.Entities.Spline* _Val)
	{
		return _Val;
	}

	internal static unsafe act* PassActPointer(act* _Arg)
	{
		return _Arg;
	}

	internal static unsafe void CreateSpline(AB_Display.Entities.Spline* _Obj, uint* id, no* points, nm* knots, AB_Display.Attributes.WireAt* attributes)
	{
		// Passes both the point container and the knot container as pointers to InitSpline.
		Module1.InitSpline(_Obj, *id, points, knots, attributes);
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, bc.__clr_placement_new_t tag)
	{
		return _Where;
	}

	internal static unsafe void ReleaseAcr(acr* target)
	{
		Module1.ReleaseAkd((akd*)target);
	}

	internal static unsafe AB_Display.Entities.SS_Fill* PassSsFillPointer(AB_Display.Entities.SS_Fill* _Val)
	{
		return _Val;
	}

	internal static unsafe acr* PassAcrPointer(acr* _Arg)
	{
		return _Arg;
	}

	internal static unsafe void CreateSsFill(AB_Display.Entities.SS_Fill* _Obj, uint* id, AB_Display.Math.VertexData* vertices, AB_Display.Attributes.FillAt* attributes)
	{
		// Passes the vertex data and fill attributes as pointers to InitSsFill.
		Module1.InitSsFill(_Obj, *id, vertices, attributes);
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, bb.__clr_placement_new_t tag)
	{
		return _Where;
	}

	internal static unsafe void ReleaseAcp(acp* target)
	{
		Module1.ReleaseAke((ake*)target);
	}

	internal static unsafe AB_Display.Entities.SS_PolyLine* PassSsPolyLinePointer(AB_Display.Entities.SS_PolyLine* _Val)
	{
		return _Val;
	}

	internal static unsafe acp* PassAcpPointer(acp* _Arg)
	{
		return _Arg;
	}

	internal static unsafe void CreateSsPolyLine(AB_Display.Entities.SS_PolyLine* _Obj, uint* id, no* points, AB_Display.Attributes.WireAt* attributes)
	{
		Module1.InitSsPolyLine(_Obj, *id, points, attributes);
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, du.__clr_placement_new_t tag)
	{
		return _Where;
	}

	internal static unsafe void ReleaseAcn(acn* target)
	{
		Module1.ReleaseAkf((akf*)target);
	}

	internal static unsafe AB_Display.Entities.SS_Text* PassSsTextPointer(AB_Display.Entities.SS_Text* _Val)
	{
		return _Val;
	}

	internal static unsafe acn* PassAcnPointer(acn* _Arg)
	{
		return _Arg;
	}

	internal static unsafe void CreateSsText(AB_Display.Entities.SS_Text* _Obj, uint* id, hd* text, AB_Display.Math.Vector3* position, double* size, AB_Display.Attributes.GridTextAt* attributes)
	{
		// Reinterprets the GridTextAt pointer as ScreenTextAt when calling InitSsText; the address
		// itself is unchanged.
		Module1.InitSsText(_Obj, *id, text, position, *size, (AB_Display.Attributes.ScreenTextAt*)attributes);
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, bv.__clr_placement_new_t tag)
	{
		return _Where;
	}

	internal static unsafe void ReleaseAcl(acl* target)
	{
		Module1.ReleaseAaj((aaj*)target);
	}

	internal static unsafe AB_Display.Attributes.TextureFillAt* PassTextureFillAtPointer(AB_Display.Attributes.TextureFillAt* _Arg)
	{
		return _Arg;
	}

	internal static unsafe AB_Display.Entities.SS_TextureFill* PassSsTextureFillPointer(AB_Display.Entities.SS_TextureFill* _Val)
	{
		return _Val;
	}

	internal static unsafe acl* PassAclPointer(acl* _Arg)
	{
		return _Arg;
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, br.__clr_placement_new_t tag)
	{
		return _Where;
	}

	internal static unsafe AB_Display.Attributes.TextAt* PassTextAtPointer(AB_Display.Attributes.TextAt* _Arg)
	{
		return _Arg;
	}

	internal static unsafe AB_Display.Entities.Text* PassTextPointer(AB_Display.Entities.Text* _Val)
	{
		return _Val;
	}

	internal static unsafe nk* PassNkPointer(nk* _Arg)
	{
		return _Arg;
	}

	internal static unsafe void CreateText(AB_Display.Entities.Text* _Obj, uint* id, hd* text, AB_Display.Math.Plane* plane, double* first, double* second, AB_Display.Attributes.TextAt* attributes)
	{
		// Dereferences the two doubles and passes them after the plane, in the order first,
		// second.
		Module1.InitText(_Obj, *id, text, plane, *first, *second, attributes);
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, dz.__clr_placement_new_t tag)
	{
		return _Where;
	}

	internal static unsafe void ReleaseAch(ach* target)
	{
		Module1.ReleaseAkg((akg*)target);
	}

	internal static unsafe AB_Display.Entities.TextFill* PassTextFillPointer(AB_Display.Entities.TextFill* _Val)
	{
		return _Val;
	}

	internal static unsafe ach* PassAchPointer(ach* _Arg)
	{
		return _Arg;
	}

	internal static unsafe void CreateTextFill(AB_Display.Entities.TextFill* _Obj, uint* id, hd* text, AB_Display.Math.Plane* plane, double* first, double* second, AB_Display.Attributes.TextAt* attributes)
	{
		// Matches CreateText but calls InitTextFill.
		Module1.InitTextFill(_Obj, *id, text, plane, *first, *second, attributes);
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, cn.__clr_placement_new_t tag)
	{
		return _Where;
	}

	internal static unsafe void ReleaseAcf(acf* target)
	{
		Module1.ReleaseAkh((akh*)target);
	}

	internal static unsafe AB_Display.Entities.TextureFill* PassTextureFillPointer(AB_Display.Entities.TextureFill* _Val)
	{
		return _Val;
	}

	internal static unsafe acf* PassAcfPointer(acf* _Arg)
	{
		return _Arg;
	}

	internal static unsafe void* PlaceAt(ulong size, void* _Where, ah.__clr_placement_new_t tag)
	{
		return _Where;
	}

	/// <summary>
	/// Maps a native error kind to a managed exception carrying the message from data. The
	/// string(sbyte*) constructor reads data as a null-terminated byte string, so it must end with
	/// a terminator. The exception is returned, not thrown.
	/// </summary>
	internal static unsafe Exception CreateErrorException(Display.Error.ErrorObserver* observer, DU_ErrorType errType, sbyte* data)
	{
		Exception exception;
		switch (errType)
		{
			case DU_ErrorType.Bad_Data:
			{
				exception = new Display.Error.BadDataException(new string(data));
				break;
			}
			case DU_ErrorType.Bad_OpenGL_Action:
			{
				exception = new Display.Error.OpenGLException(new string(data));
				break;
			}
			// Bad_Resource and any value not listed both produce RunTimeException, so the two
			// cannot be told apart by exception type.
			case DU_ErrorType.Bad_Resource:
			{
				exception = new Display.Error.RunTimeException(new string(data));
				break;
			}
			case DU_ErrorType.Bad_Shader_Action:
			{
				exception = new Display.Error.ShaderException(new string(data));
				break;
			}
			case DU_ErrorType.Bad_ShutDown_Attempt:
			{
				exception = new Display.Error.ShutDownException(new string(data));
				break;
			}
			case DU_ErrorType.Bad_StartUp_Attempt:
			{
				exception = new Display.Error.StartUpException(new string(data));
				break;
			}
			// The non-fatal startup case becomes WarningException, not StartUpException.
			case DU_ErrorType.Non_Fatal_Bad_StartUp_Attempt:
			{
				exception = new Display.Error.WarningException(new string(data));
				break;
			}
			default:
			{
				exception = new Display.Error.RunTimeException(new string(data));
				break;
			}
		}
		return exception;
	}

	/// <summary>
	/// Reads the first 8 bytes of handle, which hold the GCHandle value written by
	/// AllocErrorHandle, and converts them back into the handler object.
	/// </summary>
	[SecuritySafeCritical]
	internal static unsafe Display.Error.Handler GetErrorHandler(LongHandle* handle)
	{
		System.IntPtr ptr = new System.IntPtr(*(long*)handle);
		System.Runtime.InteropServices.GCHandle gCHandle = (System.Runtime.InteropServices.GCHandle)ptr;
		// The cast assumes Target holds a Handler; it holds whatever object AllocErrorHandle was
		// given.
		return (Display.Error.Handler)gCHandle.Target;
	}

	/// <summary>
	/// Releases the GCHandle and then writes zero into the slot, so that no stale handle value is
	/// left for a later read.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe void FreeErrorHandle(LongHandle* handle)
	{
		System.IntPtr ptr = new System.IntPtr(*(long*)handle);
		System.Runtime.InteropServices.GCHandle gCHandle = (System.Runtime.InteropServices.GCHandle)ptr;
		gCHandle.Free();
		*(long*)handle = 0L;
	}

	/// <summary>
	/// Allocates a normal GCHandle that keeps handler reachable until FreeErrorHandle runs, writes
	/// its value into the first 8 bytes of handle, and returns handle. A second call without a Free
	/// overwrites the stored value, and the earlier handle can no longer be freed through this
	/// slot.
	/// </summary>
	internal static unsafe LongHandle* AllocErrorHandle(LongHandle* handle, Display.Error.Handler handler)
	{
		System.IntPtr intPtr = (System.IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(handler);
		*(long*)handle = (long)intPtr.ToPointer();
		return handle;
	}

	/// <summary>
	/// Placement helper that returns _Where; size and the tag are not read.
	/// </summary>
	internal static unsafe void* PlaceAt(ulong size, void* _Where, bm.__clr_placement_new_t tag)
	{
		return _Where;
	}

	/// <summary>
	/// Reads the first pointer-sized field of holder as an FM_General pointer; each of the face
	/// material getters below uses the same read.
	/// </summary>
	internal static unsafe AB_Display.FaceMaterials.FM_General* GetFaceMaterialGeneral(aow* holder)
	{
		return *(AB_Display.FaceMaterials.FM_General**)holder;
	}

	internal static unsafe AB_Display.FaceMaterials.FM_Basic* GetFaceMaterialBasic(aox* holder)
	{
		return *(AB_Display.FaceMaterials.FM_Basic**)holder;
	}

	internal static unsafe AB_Display.FaceMaterials.FM_Checker* GetFaceMaterialChecker(aoy* holder)
	{
		return *(AB_Display.FaceMaterials.FM_Checker**)holder;
	}

	internal static unsafe AB_Display.FaceMaterials.FM_Granite* GetFaceMaterialGranite(aoz* holder)
	{
		return *(AB_Display.FaceMaterials.FM_Granite**)holder;
	}

	internal static unsafe AB_Display.FaceMaterials.FM_Marble* GetFaceMaterialMarble(apa* holder)
	{
		return *(AB_Display.FaceMaterials.FM_Marble**)holder;
	}

	/// <summary>
	/// Reads the first field of the wn holder as the PixelData pointer, so holder must be non-null.
	/// </summary>
	internal static unsafe AB_Display.PixelData.PixelData* GetPixelData(wn* holder)
	{
		return *(AB_Display.PixelData.PixelData**)holder;
	}

	internal static unsafe AB_Display.FaceMaterials.FM_Texture* GetFaceMaterialTexture(apb* holder)
	{
		return *(AB_Display.FaceMaterials.FM_Texture**)holder;
	}

	internal static unsafe AB_Display.FaceMaterials.FM_Wood* GetFaceMaterialWood(apc* holder)
	{
		return *(AB_Display.FaceMaterials.FM_Wood**)holder;
	}

	/// <summary>
	/// Reinterprets the holder and forwards it to ReleaseAyn; GetFaceMaterialWood reads from the
	/// same apc type.
	/// </summary>
	internal static unsafe void ReleaseApc(apc* holder)
	{
		Module1.ReleaseAyn((ayn*)holder);
	}
}
