// Stands in for the OpenTK.Graphics.OpenGL4 enums (OpenTK 4) — written for this project, not the library's code.
// Only the values the viewer uses, with the real GL constant numbers.
namespace OpenTK.Graphics.OpenGL4;

/// <summary>
/// Each enum here holds only a handful of members, while OpenTK's versions list every token of
/// their group, so a member not listed here cannot be named at all.
/// </summary>
public enum BlendingFactor { SrcAlpha = 0x302, OneMinusSrcAlpha = 0x303 }
public enum BlitFramebufferFilter { Nearest = 0x2600 }
public enum BufferTarget { ArrayBuffer = 0x8892, ElementArrayBuffer = 0x8893, PixelPackBuffer = 0x88EB, DrawIndirectBuffer = 0x8F3F }
public enum BufferUsageHint { StreamRead = 0x88E1, StaticDraw = 0x88E4, DynamicDraw = 0x88E8 }
public enum ClearBuffer { Color = 0x1800 }
[Flags] public enum ClearBufferMask { DepthBufferBit = 0x100, ColorBufferBit = 0x4000 }
[Flags] public enum ClientWaitSyncFlags { None = 0 }
public enum DepthFunction { Less = 0x201, Lequal = 0x203 }
public enum DrawBufferMode { None = 0, Back = 0x405 }
public enum DrawBuffersEnum { ColorAttachment0 = 0x8CE0, ColorAttachment1 = 0x8CE1 }
public enum DrawElementsType { UnsignedInt = 0x1405 }
public enum EnableCap { CullFace = 0xB44, DepthTest = 0xB71, Blend = 0xBE2, ScissorTest = 0xC11, PolygonOffsetFill = 0x8037, ProgramPointSize = 0x8642 }
public enum FramebufferAttachment { ColorAttachment0 = 0x8CE0, ColorAttachment1 = 0x8CE1, DepthAttachment = 0x8D00 }
public enum FramebufferErrorCode { FramebufferComplete = 0x8CD5 }
public enum FramebufferTarget { ReadFramebuffer = 0x8CA8, DrawFramebuffer = 0x8CA9, Framebuffer = 0x8D40 }
public enum GetPName { UnpackAlignment = 0xCF5, ActiveTexture = 0x84E0, CurrentProgram = 0x8B8D, FramebufferBinding = 0x8CA6, ReadFramebufferBinding = 0x8CAA }
public enum GetProgramParameterName { LinkStatus = 0x8B82 }
public enum GetQueryObjectParam { QueryResult = 0x8866, QueryResultAvailable = 0x8867 }
public enum PixelFormat { DepthComponent = 0x1902, Red = 0x1903, Rgba = 0x1908, Bgra = 0x80E1 }
public enum PixelInternalFormat { Rgba8 = 0x8058, R8 = 0x8229, R32f = 0x822E, Rgba32f = 0x8814, DepthComponent32f = 0x8CAC }
public enum PixelStoreParameter { UnpackAlignment = 0xCF5, PackAlignment = 0xD05 }
public enum PixelType { UnsignedByte = 0x1401, Float = 0x1406 }
public enum PrimitiveType { Points = 0x0, Lines = 0x1, Triangles = 0x4 }
public enum QueryCounterTarget { Timestamp = 0x8E28 }
public enum QueryTarget { TimeElapsed = 0x88BF }
public enum ReadBufferMode { None = 0, Back = 0x405, ColorAttachment0 = 0x8CE0, ColorAttachment1 = 0x8CE1 }
public enum RenderbufferStorage { DepthComponent24 = 0x81A6, Rgba8 = 0x8058 }
public enum RenderbufferTarget { Renderbuffer = 0x8D41 }
public enum ShaderParameter { CompileStatus = 0x8B81 }
public enum ShaderType { FragmentShader = 0x8B30, VertexShader = 0x8B31 }
public enum StringName { Renderer = 0x1F01 }
public enum SyncCondition { SyncGpuCommandsComplete = 0x9117 }
public enum TextureCompareMode { CompareRefToTexture = 0x884E }
public enum TextureMagFilter { Nearest = 0x2600, Linear = 0x2601 }
public enum TextureMinFilter { Nearest = 0x2600, Linear = 0x2601 }
public enum TextureParameterName { TextureBorderColor = 0x1004, TextureMagFilter = 0x2800, TextureMinFilter = 0x2801, TextureWrapS = 0x2802, TextureWrapT = 0x2803, TextureCompareMode = 0x884C, TextureCompareFunc = 0x884D }
public enum TextureTarget { Texture2D = 0xDE1 }
public enum TextureUnit { Texture0 = 0x84C0, Texture1 = 0x84C1, Texture2 = 0x84C2, Texture3 = 0x84C3, Texture4 = 0x84C4, Texture5 = 0x84C5, Texture6 = 0x84C6, Texture7 = 0x84C7 }
public enum TextureWrapMode { ClampToEdge = 0x812F }
public enum VertexAttribPointerType { UnsignedByte = 0x1401, Float = 0x1406 }
[Flags] public enum WaitSyncFlags { None = 0 }
public enum WaitSyncStatus { AlreadySignaled = 0x911A, ConditionSatisfied = 0x911C }

// Named only by using-aliases in the viewer (NativeViewer.Construction.cs); no value is used.
[Flags] public enum MapBufferAccessMask { }
/// <summary>
/// ProgramProperty and the enums around it have no members here, whereas OpenTK's define GL tokens
/// in them.
/// </summary>
public enum ProgramProperty { }
[Flags] public enum SyncBehaviorFlags { }
public enum SyncStatus { }
public enum TextureSwizzle { }
