// Stands in for OpenTK.Graphics.OpenGL4.GL and OpenTK.IBindingsContext (OpenTK 4) — written for this project,
// not the library's code. A plain stand-in for the graphics driver: no GL entry point is loaded or called.
// Object names are generated, framebuffers report complete, shaders compile and programs link, queries and
// fences report done; GetInteger reports back the bindings set through it. Process-wide statics, like OpenTK's.
using System.Collections.Concurrent;
using OpenTK.Mathematics;

namespace OpenTK
{
    public interface IBindingsContext
    {
        IntPtr GetProcAddress(string procName);
    }
}

namespace OpenTK.Graphics.OpenGL4
{
    public static class GL
    {
        private static IBindingsContext? _context;
        private static int _lastName;
        private static long _lastSync;
        private static readonly ConcurrentDictionary<GetPName, int> _state = new();

        /// <summary>
        /// One counter serves every object kind, so a buffer, texture, query and program never
        /// share a name here. Names are never handed out again, since the Delete methods do
        /// nothing.
        /// </summary>
        private static int NextName() => Interlocked.Increment(ref _lastName);

        /// <summary>
        /// Only stores the context. GetProcAddress is never called, while OpenTK's LoadBindings
        /// uses the context to resolve the GL functions.
        /// </summary>
        public static void LoadBindings(IBindingsContext context) => _context = context ?? throw new ArgumentNullException(nameof(context));

        // Object names
        public static int GenBuffer() => NextName();
        public static int GenFramebuffer() => NextName();
        public static int GenRenderbuffer() => NextName();
        public static int GenTexture() => NextName();
        public static int GenVertexArray() => NextName();
        public static void GenQueries(int n, int[] ids) { for (int i = 0; i < n; i++) ids[i] = NextName(); }
        public static int CreateProgram() => NextName();
        public static int CreateShader(ShaderType type) => NextName();
        public static void DeleteBuffer(int buffers) { }
        public static void DeleteTexture(int textures) { }
        public static void DeleteVertexArray(int arrays) { }
        public static void DeleteShader(int shader) { }

        // Shaders and programs
        public static void ShaderSource(int shader, string @string) { }
        public static void CompileShader(int shader) { }
        /// <summary>
        /// Reports 1 for any pname, and the info log is always empty, so every shader looks
        /// compiled and every program linked. A driver reports the real status.
        /// </summary>
        public static void GetShader(int shader, ShaderParameter pname, out int @params) => @params = 1;
        public static string GetShaderInfoLog(int shader) => "";
        public static void AttachShader(int program, int shader) { }
        public static void LinkProgram(int program) { }
        public static void GetProgram(int program, GetProgramParameterName pname, out int @params) => @params = 1;
        public static string GetProgramInfoLog(int program) => "";
        public static void UseProgram(int program) => _state[GetPName.CurrentProgram] = program;
        /// <summary>
        /// Always -1 here, while a driver returns the location of an active uniform. GL ignores
        /// uniform calls on location -1, so no uniform value set through this stub takes effect.
        /// </summary>
        public static int GetUniformLocation(int program, string name) => -1;
        public static void Uniform1(int location, float v0) { }
        public static void Uniform1(int location, int v0) { }
        public static void Uniform2(int location, float v0, float v1) { }
        public static void Uniform3(int location, Vector3 vector) { }
        public static void Uniform3(int location, float v0, float v1, float v2) { }
        public static void Uniform4(int location, float v0, float v1, float v2, float v3) { }
        public static void UniformMatrix4(int location, bool transpose, ref Matrix4 matrix) { }

        // Buffers and vertex arrays
        public static void BindBuffer(BufferTarget target, int buffer) { }
        public static void BufferData(BufferTarget target, int size, IntPtr data, BufferUsageHint usage) { }
        public static void BufferData<T>(BufferTarget target, int size, T[] data, BufferUsageHint usage) where T : struct { }
        public static void BufferSubData<T>(BufferTarget target, IntPtr offset, int size, T[] data) where T : struct { }
        /// <summary>
        /// Leaves the array untouched, whereas OpenTK copies the buffer contents into it. Both
        /// ReadPixels overloads below likewise write nothing.
        /// </summary>
        public static void GetBufferSubData<T>(BufferTarget target, IntPtr offset, int size, T[] data) where T : struct { }
        public static void BindVertexArray(int array) { }
        public static void EnableVertexAttribArray(int index) { }
        public static void VertexAttribPointer(int index, int size, VertexAttribPointerType type, bool normalized, int stride, int offset) { }
        public static void VertexAttrib1(int index, float x) { }

        // Textures
        public static void ActiveTexture(TextureUnit texture) => _state[GetPName.ActiveTexture] = (int)texture;
        public static void BindTexture(TextureTarget target, int texture) { }
        public static void TexImage2D(TextureTarget target, int level, PixelInternalFormat internalformat, int width, int height, int border, PixelFormat format, PixelType type, IntPtr pixels) { }
        public static void TexImage2D<T>(TextureTarget target, int level, PixelInternalFormat internalformat, int width, int height, int border, PixelFormat format, PixelType type, T[] pixels) where T : struct { }
        public static void TexSubImage2D<T>(TextureTarget target, int level, int xoffset, int yoffset, int width, int height, PixelFormat format, PixelType type, T[] pixels) where T : struct { }
        public static void TexParameter(TextureTarget target, TextureParameterName pname, int param) { }
        public static void TexParameter(TextureTarget target, TextureParameterName pname, float[] @params) { }
        /// <summary>
        /// Only UnpackAlignment is recorded; a PackAlignment setting is accepted and dropped.
        /// </summary>
        public static void PixelStore(PixelStoreParameter pname, int param)
        {
            if (pname == PixelStoreParameter.UnpackAlignment) _state[GetPName.UnpackAlignment] = param;
        }

        // Framebuffers
        public static void BindFramebuffer(FramebufferTarget target, int framebuffer)
        {
            if (target != FramebufferTarget.DrawFramebuffer) _state[GetPName.ReadFramebufferBinding] = framebuffer;
            if (target != FramebufferTarget.ReadFramebuffer) _state[GetPName.FramebufferBinding] = framebuffer;
        }
        public static void BindRenderbuffer(RenderbufferTarget target, int renderbuffer) { }
        public static void RenderbufferStorage(RenderbufferTarget target, RenderbufferStorage internalformat, int width, int height) { }
        public static void RenderbufferStorageMultisample(RenderbufferTarget target, int samples, RenderbufferStorage internalformat, int width, int height) { }
        public static void FramebufferRenderbuffer(FramebufferTarget target, FramebufferAttachment attachment, RenderbufferTarget renderbuffertarget, int renderbuffer) { }
        public static void FramebufferTexture2D(FramebufferTarget target, FramebufferAttachment attachment, TextureTarget textarget, int texture, int level) { }
        public static FramebufferErrorCode CheckFramebufferStatus(FramebufferTarget target) => FramebufferErrorCode.FramebufferComplete;
        public static void DrawBuffer(DrawBufferMode buf) { }
        public static void DrawBuffers(int n, DrawBuffersEnum[] bufs) { }
        public static void ReadBuffer(ReadBufferMode src) { }
        public static void ReadPixels(int x, int y, int width, int height, PixelFormat format, PixelType type, IntPtr pixels) { }
        public static void ReadPixels<T>(int x, int y, int width, int height, PixelFormat format, PixelType type, T[] pixels) where T : struct { }
        public static void BlitFramebuffer(int srcX0, int srcY0, int srcX1, int srcY1, int dstX0, int dstY0, int dstX1, int dstY1, ClearBufferMask mask, BlitFramebufferFilter filter) { }

        // State and drawing
        public static void Enable(EnableCap cap) { }
        public static void Disable(EnableCap cap) { }
        public static void BlendFunc(BlendingFactor sfactor, BlendingFactor dfactor) { }
        public static void DepthFunc(DepthFunction func) { }
        public static void DepthMask(bool flag) { }
        public static void DepthRange(double n, double f) { }
        public static void PolygonOffset(float factor, float units) { }
        public static void LineWidth(float width) { }
        public static void Viewport(int x, int y, int width, int height) { }
        public static void Scissor(int x, int y, int width, int height) { }
        public static void ClearColor(float red, float green, float blue, float alpha) { }
        public static void Clear(ClearBufferMask mask) { }
        public static void ClearBuffer(ClearBuffer buffer, int drawbuffer, float[] value) { }
        public static void DrawArrays(PrimitiveType mode, int first, int count) { }
        public static void MultiDrawElementsIndirect(PrimitiveType mode, DrawElementsType type, IntPtr indirect, int drawcount, int stride) { }
        public static void Finish() { }

        // Queries, fences, info
        public static void GetInteger(GetPName pname, out int data) => data = _state.TryGetValue(pname, out var v) ? v : 0;
        public static string GetString(StringName name) => "OpenTK stand-in (no driver)";
        public static void BeginQuery(QueryTarget target, int id) { }
        public static void EndQuery(QueryTarget target) { }
        public static void QueryCounter(int id, QueryCounterTarget target) { }
        /// <summary>
        /// Results always count as available and always read 0, so time-elapsed and timestamp
        /// queries report zero time.
        /// </summary>
        public static void GetQueryObject(int id, GetQueryObjectParam pname, out long @params) => @params = pname == GetQueryObjectParam.QueryResultAvailable ? 1 : 0;
        public static void GetQueryObject(int id, GetQueryObjectParam pname, out int @params) => @params = pname == GetQueryObjectParam.QueryResultAvailable ? 1 : 0;
        public static IntPtr FenceSync(SyncCondition condition, WaitSyncFlags flags) => (IntPtr)Interlocked.Increment(ref _lastSync);
        /// <summary>
        /// Never waits or times out. The handle from FenceSync is only a counter, not a driver sync
        /// object.
        /// </summary>
        public static WaitSyncStatus ClientWaitSync(IntPtr sync, ClientWaitSyncFlags flags, long timeout) => WaitSyncStatus.AlreadySignaled;
        public static void DeleteSync(IntPtr sync) { }
    }
}
