/// <summary>The kinds of error the native renderer reports; Module1.CreateErrorException maps each to an exception.</summary>
public enum DU_ErrorType
{
    Bad_Data = 0,
    Bad_OpenGL_Action = 1,
    Bad_Resource = 2,
    Bad_Shader_Action = 3,
    Bad_ShutDown_Attempt = 4,
    Bad_StartUp_Attempt = 5,
    Non_Fatal_Bad_StartUp_Attempt = 6
}

/// <summary>An 8-byte slot holding a GCHandle as a number, for native code to keep.</summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
public struct LongHandle
{
    private long value;
}
