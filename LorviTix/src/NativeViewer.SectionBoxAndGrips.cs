/*
 * Draws and edits the viewer's section box or free section planes. RebuildBoxGeom turns the box
 * extents or each slot's plane polygon into triangle and edge buffers tagged with 1-based face
 * ids, and DrawBox renders them translucently, using those ids to highlight the active and hovered
 * face. BuildRay and ProjectToViewport share one camera basis (world Z up, half-angle tangent
 * tan(0.5)) to convert between cursor positions and world space, and PickPlane,
 * FrontSectionPlaneAt and the grip code use them for picking. BeginSectionGripDrag stores the
 * anchor, normal, start position and either an axis mode or a screen-scale mode in fields that
 * TryGripDragProjection reads while the drag continues. UpdateSectionHandle keeps the dock rows
 * and the on-canvas grips in step with the bitmask of displayed cuts, the selection, the hover and
 * the camera.
 */
using Microsoft.Win32;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Buffers;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Markup;
using Microsoft.Extensions.Logging;
using Xbim.Common;
using Xbim.Ifc4.Interfaces;

namespace LorviTix;

public partial class NativeViewer : UserControl
{
    // ── snijvlak: transparant blok + randlijnen ──
    void RebuildBoxGeom(){
        // P appends a vector as three floats, so every list holds flat xyz triples and Count/3 is
        // a vertex count.
        static void P(List<float> list, Vector3 value) { list.Add(value.X); list.Add(value.Y); list.Add(value.Z); }
        static Vector3 V(float x, float y, float z) => new(x, y, z);
        // _box holds the minimum and maximum per axis in the order x0,x1,y0,y1,z0,z1, the same
        // layout PickPlane indexes by face.
        float x0=_box[0],x1=_box[1],y0=_box[2],y1=_box[3],z0=_box[4],z1=_box[5];
        var pos=new List<float>();var fac=new List<float>();     // 2 driehoeken/zijde
        var epos=new List<float>();var efac=new List<float>();   // 4 randlijnen/zijde
        // Face adds one quad as two triangles (a,b,c and a,c,d) and its four edges as separate
        // line segments, tagging every vertex with the face id; a face that FaceVisible rejects
        // adds nothing.
        void Face(int id,Vector3 a,Vector3 b,Vector3 c,Vector3 d){
            if(!FaceVisible(id))return;
            P(pos,a);P(pos,b);P(pos,c);P(pos,a);P(pos,c);P(pos,d);
            for(int i=0;i<6;i++)fac.Add(id);
            P(epos,a);P(epos,b);P(epos,b);P(epos,c);P(epos,c);P(epos,d);P(epos,d);P(epos,a);
            for(int i=0;i<8;i++)efac.Add(id);
        }
        // In free mode each of the six slots contributes its plane polygon, at most 16 corners to
        // fit the stack buffer; a slot with fewer than three corners produces no geometry.
        if(_freeSectionPlane){
            Span<Vector3>polygon=stackalloc Vector3[16];
            for(int slot=0;slot<6;slot++){
                int vertexCount=ComputeSectionFacePolygon(slot,polygon);
                if(vertexCount<3)continue;
                // Ids are 1-based so that 0 in the active and hover uniforms can mean no face.
                float id=slot+1;
                // Fan triangulation from corner 0: a pentagon gives the triangles 0-1-2, 0-2-3 and
                // 0-3-4.
                for(int i=1;i+1<vertexCount;i++){
                    P(pos,polygon[0]);P(pos,polygon[i]);P(pos,polygon[i+1]);
                    fac.Add(id);fac.Add(id);fac.Add(id);
                }
                // The modulo closes the outline by joining the last corner back to corner 0.
                for(int i=0;i<vertexCount;i++){
                    P(epos,polygon[i]);P(epos,polygon[(i+1)%vertexCount]);
                    efac.Add(id);efac.Add(id);
                }
            }
        }else{
            // Face ids 1 to 6 are the planes x0, x1, y0, y1, z0 and z1, which is PickPlane's face
            // index plus one.
            Face(1,V(x0,y0,z0),V(x0,y1,z0),V(x0,y1,z1),V(x0,y0,z1));
            Face(2,V(x1,y0,z0),V(x1,y1,z0),V(x1,y1,z1),V(x1,y0,z1));
            Face(3,V(x0,y0,z0),V(x1,y0,z0),V(x1,y0,z1),V(x0,y0,z1));
            Face(4,V(x0,y1,z0),V(x1,y1,z0),V(x1,y1,z1),V(x0,y1,z1));
            Face(5,V(x0,y0,z0),V(x1,y0,z0),V(x1,y1,z0),V(x0,y1,z0));
            Face(6,V(x0,y0,z1),V(x1,y0,z1),V(x1,y1,z1),V(x0,y1,z1));
        }
        // Both counts are vertex counts for DrawArrays: 6 per quad and 8 per edge set, so three
        // visible faces give 18 triangle vertices and 24 line vertices.
        _quadCount=pos.Count/3;_edgeCount=epos.Count/3;
        Upload(_boxPosVbo,pos);Upload(_boxFaceVbo,fac);
        Upload(_boxEdgePosVbo,epos);Upload(_boxEdgeFaceVbo,efac);
    }
    /// <summary>
    /// Each rebuild replaces the whole buffer with DynamicDraw data at four bytes per float; an
    /// empty list gives a size of zero.
    /// </summary>
    static void Upload(int vbo,List<float>data){
        GL.BindBuffer(BufferTarget.ArrayBuffer,vbo);
        GL.BufferData(BufferTarget.ArrayBuffer,data.Count*4,data.Count>0?data.ToArray():new float[1],BufferUsageHint.DynamicDraw);
    }
    void DrawBox(ref Matrix4 vp){
        // De geselecteerde (of gesleepte) zijde krijgt de actieve kleur; hover alleen als die een andere zijde is.
        int act=_faceDrag?_dragFace:_selectedFace;
        int hov=EffectiveSectionHover;
        // Active and hover are passed as the face index plus one, matching the 1-based ids in the
        // face buffer, so 0 switches the highlight off.
        GL.UseProgram(_boxProg);GL.UniformMatrix4(_bMvp,false,ref vp);GL.Uniform1(_bActive,act>=0?act+1f:0f);
        GL.Uniform1(_bHover,hov>=0&&hov!=act?hov+1f:0f);GL.Uniform3(_bSel,0.85f,0.68f,0.28f);
        // With depth writes off, the translucent faces and edges do not hide each other in the
        // depth buffer.
        GL.Enable(EnableCap.Blend);GL.BlendFunc(BlendingFactor.SrcAlpha,BlendingFactor.OneMinusSrcAlpha);GL.DepthMask(false);
        // transparant blok
        GL.Uniform1(_bAlphaSel,0.07f);GL.Uniform3(_bTint,0.36f,0.47f,0.62f);GL.Uniform1(_bAlpha,0.025f);
        // The negative polygon offset pulls the faces slightly toward the camera, so a face lying
        // on a cut surface stays visible rather than flickering against it.
        GL.Enable(EnableCap.PolygonOffsetFill);GL.PolygonOffset(-1f,-4f);
        GL.BindVertexArray(_boxVao);GL.DrawArrays(PrimitiveType.Triangles,0,_quadCount);
        GL.Disable(EnableCap.PolygonOffsetFill);
        // randlijnen; actieve zijde in geel
        GL.Uniform1(_bAlphaSel,0.85f);GL.Uniform3(_bTint,0.42f,0.56f,0.76f);GL.Uniform1(_bAlpha,0.34f);
        GL.BindVertexArray(_boxEdgeVao);GL.DrawArrays(PrimitiveType.Lines,0,_edgeCount);
        // Depth writes, blending and the main program are restored, so drawing after this call
        // gets the usual state back.
        GL.BindVertexArray(0);GL.DepthMask(true);GL.Disable(EnableCap.Blend);GL.UseProgram(_program);
    }
    // ── ray + snijvlak ───────────
    void BuildRay(Point m,out Vector3 origin,out Vector3 dir,float? orthographicReferenceDistance=null){
        // The cursor position is mapped to normalized device coordinates with Y flipped so that up
        // is positive; the centre of an 800×600 view gives (0,0).
        double w=GLView.ActualWidth,h=GLView.ActualHeight;
        float ndcX=(float)(2*m.X/w-1),ndcY=(float)(1-2*m.Y/h);
        float tanHalf=MathF.Tan(0.5f),aspect=(float)(w/h);
        var fwd=Forward();var reverseView=-fwd;
        var worldUp=Vector3.UnitZ;
        // right is perpendicular to world Z and to the reverse view direction, and up completes
        // the frame; ProjectToViewport rebuilds the same basis.
        var right=Vector3.Normalize(Vector3.Cross(worldUp,reverseView));
        var up=Vector3.Cross(reverseView,right);
        if(_orthographic){
            // The reference distance (or a drag anchor's depth) sets the
            // frustum half-height; rays run parallel to the view direction.
            float eyeRef=orthographicReferenceDistance??RefDist();
            // For example, a reference distance of 20 gives a half-height of 20·tan(0.5) ≈ 10.93
            // world units, and the 0.01 floor keeps the frustum from collapsing.
            float f=MathF.Max(0.01f,eyeRef*tanHalf);
            origin=_eye+right*(ndcX*f*aspect)+up*(ndcY*f);
            dir=fwd;
        }else{
            // Perspective rays all start at the eye. The NDC offset is scaled by the half-angle
            // tangent and the aspect before normalizing, so NDC (1,0) leans right by
            // tan(0.5)·aspect per unit forward.
            dir=Vector3.Normalize(fwd+right*(ndcX*tanHalf*aspect)+up*(ndcY*tanHalf));
            origin=_eye;
        }
    }
    bool ProjectToViewport(Vector3 world,out Point viewportPoint,out float depth){
        viewportPoint=default;
        double w=GLView.ActualWidth,h=GLView.ActualHeight;
        var fwd=Forward();
        // Depth is measured along the view direction, not as straight distance. Points at or
        // closer than 0.001, and points behind the eye, are not projected.
        depth=Vector3.Dot(world-_eye,fwd);
        if(w<1||h<1||!float.IsFinite(depth)||depth<=.001f)return false;
        float tan=MathF.Tan(.5f),aspect=(float)(w/h),ndcX,ndcY;
        // Same camera basis as BuildRay.
        var reverse=-fwd;
        var right=Vector3.Normalize(Vector3.Cross(Vector3.UnitZ,reverse));
        var up=Vector3.Cross(reverse,right);
        var rel=world-_eye;
        float cameraX=Vector3.Dot(rel,right),cameraY=Vector3.Dot(rel,up);
        // Orthographic scaling uses the fixed half-height from RefDist, while perspective divides
        // by depth, so the same offset shrinks on screen as the point moves away.
        if(_orthographic){
            float half=MathF.Max(.01f,RefDist()*tan);
            ndcX=cameraX/(half*aspect);ndcY=cameraY/half;
        }else{ndcX=cameraX/(depth*tan*aspect);ndcY=cameraY/(depth*tan);}
        if(!float.IsFinite(ndcX)||!float.IsFinite(ndcY))return false;
        // This inverts BuildRay's NDC mapping: NDC (0,0) lands at (w/2,h/2), and an NDC Y of +1
        // lands on the top row.
        viewportPoint=new Point((ndcX+1)*.5*w,(1-ndcY)*.5*h);return true;
    }
    /// <summary>
    /// Gives the unit direction from the eye to a world point, used to judge whether a plane normal
    /// faces the viewer; orthographic views and points within 1e-4 of the eye use plain Forward().
    /// </summary>
    Vector3 SectionViewDirection(Vector3 world){
        if(_orthographic)return Forward();
        var toPoint=world-_eye;float distance=toPoint.Length;
        return float.IsFinite(distance)&&distance>1e-4f?toPoint/distance:Forward();
    }
    /// <summary>
    /// Finds the parameter t of the point on the line anchor + normal·t that is closest to the
    /// cursor ray. Setting both partial derivatives of the squared distance to zero gives t = (q −
    /// c·r)/(1 − c²), where c is the cosine between ray and axis; the ray parameter at that point
    /// is t·c − r.
    /// </summary>
    bool TryClosestAxisParameter(Point cursor,Vector3 anchor,Vector3 normal,out float t){
        t=0;
        BuildRay(cursor,out var o,out var rayDir);
        double ux=rayDir.X,uy=rayDir.Y,uz=rayDir.Z;
        double nx=normal.X,ny=normal.Y,nz=normal.Z;
        double qx=o.X-anchor.X,qy=o.Y-anchor.Y,qz=o.Z-anchor.Z;
        double c=ux*nx+uy*ny+uz*nz;
        double denom=1-c*c;
        // 1 − c² is the squared sine of the angle between ray and axis; below 1e-6 (about 0.001
        // rad) the two are treated as parallel and no parameter is returned.
        if(!double.IsFinite(denom)||denom<1e-6)return false;
        double q=nx*qx+ny*qy+nz*qz;
        double r=ux*qx+uy*qy+uz*qz;
        double s=(q-c*r)/denom;
        double perspectiveCameraZ=s*c-r;
        // In perspective the closest point must lie ahead of the eye along the ray; orthographic
        // rays start on the image plane and skip this test.
        if(!_orthographic&&perspectiveCameraZ<=0)return false;
        if(!double.IsFinite(s))return false;
        t=(float)s;return true;
    }
    /// <summary>
    /// The face is marked as dragged even when no anchor is found, but _gripDragActive then stays
    /// false, so TryGripDragProjection reports no movement.
    /// </summary>
    void BeginSectionGripDrag(int face,Point pos,Vector3? pressedOnPlane=null){
        _faceDrag=true;_dragFace=face;_gripDragActive=false;
        if(!TryGetSectionGripAnchor(face,out Vector3 anchor,out Vector3 normal))return;
        // A press on the plane itself anchors the drag at that point.
        if(pressedOnPlane is Vector3 onPlane)anchor=onPlane;
        // start is the section's current position along its normal; every requested position
        // during the drag is this value plus an offset.
        float start=GetSectionFaceProjection(face);
        if(!float.IsFinite(start))return;
        _gripDragAnchor=anchor;_gripDragNormal=normal;_gripDragStartProjection=start;
        var cameraViewDir=SectionViewDirection(anchor);
        var screenDot=Vector3.Dot(normal,cameraViewDir);
        // Axis mode is used when the normal lies near the screen plane (|cosine| at most
        // SectionGripFaceOnDot), so the cursor can be followed along the normal; _gripDragT0
        // records the axis parameter under the press so that only later motion counts.
        _gripDragAxisMode=MathF.Abs(screenDot)<=SectionGripFaceOnDot&&TryClosestAxisParameter(pos,anchor,normal,out _gripDragT0);
        if(!_gripDragAxisMode){
            // Screen mode: a pivot depth of 10 in a view 800 high gives 2·10·tan(0.5)/800 ≈ 0.0137
            // world units per unit of vertical cursor motion; heights under 1 count as 1.
            float pivotDepth=_orthographic?RefDist():MathF.Max(.001f,Vector3.Dot(anchor-_eye,Forward()));
            _gripDragWorldPerDip=(float)(2*pivotDepth*Math.Tan(.5)/Math.Max(1,GLView.ActualHeight));
            // The sign flips the drag direction depending on whether the normal points away from
            // the viewer or toward it.
            _gripDragScreenSign=screenDot>=0?1:-1;
        }
        _gripDragActive=true;
    }
    // Requested section position along the fixed normal, relative to the drag start.
    bool TryGripDragProjection(Point cursor,out float requested){
        requested=_gripDragStartProjection;
        if(!_gripDragActive)return false;
        if(_gripDragAxisMode){
            // Closest point on the normal axis through the anchor.
            if(!TryClosestAxisParameter(cursor,_gripDragAnchor,_gripDragNormal,out float t))return false;
            // If the closest axis point moves 0.5 along the normal since the press, the requested
            // position moves 0.5 from the start.
            requested=_gripDragStartProjection+(t-_gripDragT0);
        }else{
            // Vertical screen motion, signed by the normal's orientation to the view.
            requested=_gripDragStartProjection+(float)(_down.Y-cursor.Y)*_gripDragWorldPerDip*_gripDragScreenSign;
        }
        // A non-finite result returns false, but requested still holds that value.
        return float.IsFinite(requested);
    }
    // A section plane is only picked when no model surface lies clearly in
    // front of it; without a surface sample the plane hit stands.
    int FrontSectionPlaneAt(Point pos,out Vector3 planeHit,bool exact=true){
        int face=PickPlane(pos,out planeHit);
        if(face<0)return -1;
        // exact uses the resolved read-back, otherwise the cached sample.
        Vector3 cutHit;
        bool hasCut=exact?TryReadResolvedSurfacePoint(pos,out cutHit)
            :(TryCachedSurfaceSample(pos,out var hasCache,out cutHit,out _)&&hasCache);
        // If there is no surface sample (nothing read back, or no cached entry), the plane hit
        // stands.
        if(!hasCut)return face;
        float planeDistance=(planeHit-_eye).Length;
        float cutDistance=(cutHit-_eye).Length;
        // With the plane 50 units away the tolerance is 0.1, unless OrbitFloor()·0.2 is larger. A
        // surface at 49.95 keeps the plane, while a surface at 49.8 makes the pick return −1.
        float tolerance=MathF.Max(OrbitFloor()*0.2f,planeDistance*0.002f);
        return cutDistance<planeDistance-tolerance?-1:face;
    }
    // Nearest section face hit by the viewport ray.
    int PickPlane(Point m,out Vector3 hit){
        hit=Vector3.Zero;
        BuildRay(m,out var o,out var rayDir);
        float ux=rayDir.X,uy=rayDir.Y,uz=rayDir.Z;
        if(_freeSectionPlane){
            int bestFace=-1;float bestDistance=float.MaxValue;
            Span<Vector3>polygon=stackalloc Vector3[16];
            for(int slot=0;slot<6;slot++){
                if(!IsSectionPlaneActive(slot))continue;
                var anchor=_sectionPlanePoints[slot];var normal=_sectionPlaneNormals[slot];
                float denom=Vector3.Dot(rayDir,normal);
                if(MathF.Abs(denom)<1e-8f)continue;
                // This is the ray parameter at the plane. Hits at or behind 0.001, or not nearer
                // than the best so far, are skipped before the costlier polygon test.
                float t=Vector3.Dot(anchor-o,normal)/denom;
                if(t<=.001f||t>=bestDistance)continue;
                var candidate=o+rayDir*t;int vertexCount=ComputeSectionFacePolygon(slot,polygon);
                if(vertexCount<3)continue;
                bool inside=true;
                for(int i=0;i<vertexCount&&inside;i++){
                    var a=polygon[i];var b=polygon[(i+1)%vertexCount];
                    // The point counts as inside when it lies on the normal's left of every edge.
                    // The cross product's length is the edge length times the distance from the
                    // edge line, so the point may lie up to 0.001 outside each edge.
                    inside=Vector3.Dot(Vector3.Cross(b-a,candidate-a),normal)>=-.001f*(b-a).Length;
                }
                if(!inside)continue;
                bestFace=slot;bestDistance=t;hit=candidate;
            }
            return bestFace;
        }

        int best=-1;float bestT=float.MaxValue;
        for(int f=0;f<6;f++){                         // 0-1:x 2-3:y 4-5:z
            // Face f lies on axis f/2 at coordinate _box[f]; for example, f=3 is the y1 plane.
            int ax=f/2;
            float d=ax==0?ux:ax==1?uy:uz;
            if(MathF.Abs(d)<1e-9f)continue;
            float o3=ax==0?o.X:ax==1?o.Y:o.Z;
            float t=(_box[f]-o3)/d;                   // _box = x0,x1,y0,y1,z0,z1
            if(t<=.001f)continue;
            var p=o+rayDir*t;bool insideBox=true;
            // The hit must fall inside the other two axes' ranges, each widened by 0.001, so a ray
            // through a box edge still picks a face; the smallest t wins.
            for(int i=0;i<3;i++)if(i!=ax){float v=i==0?p.X:i==1?p.Y:p.Z;
                if(v<_box[i*2]-.001f||v>_box[i*2+1]+.001f){insideBox=false;break;}}
            if(insideBox&&t<bestT){bestT=t;best=f;hit=p;}
        }return best;
    }
    bool ProjectToScreen(Vector3 p,ref Matrix4 vp,out double sx,out double sy){
        sx=sy=0;
        // Row-vector convention: p * vp.
        float xs=p.X*vp.M11+p.Y*vp.M21+p.Z*vp.M31+vp.M41;
        float ys=p.X*vp.M12+p.Y*vp.M22+p.Z*vp.M32+vp.M42;
        float ws=p.X*vp.M14+p.Y*vp.M24+p.Z*vp.M34+vp.M44;
        if(ws<=.0001f)return false;                   // achter/op de camera
        double w=GLView.ActualWidth,h=GLView.ActualHeight;
        // Clip coordinates are divided by w and mapped to pixels with Y growing downward, the same
        // convention as ProjectToViewport.
        sx=((double)xs/ws*.5+.5)*w;sy=(1-((double)ys/ws*.5+.5))*h;
        return true;
    }
    // ── handvat-dock: één native Canvas met een rij per snijvlak ──────────
    void UpdateSectionHandle(){
        // Rows are only re-laid out when the set of displayed cuts changes.
        int mask=SectionDisplayMask();
        // When the set of displayed cuts changes, visible rows get consecutive dock numbers and
        // collapsed rows get −1. Stored positions are reset to NaN, and since NaN never equals a
        // number, every visible row rewrites its position text below.
        if(mask!=_sectionHandleDockMask){
            int visibleRows=0;
            for(int face=0;face<6;face++){
                bool visible=(mask&(1<<face))!=0;
                _sectionHandleDockRows[face].Root.Visibility=visible
                    ?Visibility.Visible:Visibility.Collapsed;
                _sectionHandleRowOrder[face]=visible?visibleRows++:-1;
                _sectionDockShownPosition[face]=float.NaN;
            }
            // A single cut shows the singular title; any other count is shown after the plural
            // title.
            SectionHandleDockTitle.Text=visibleRows==1?"DOORSNEDE":$"DOORSNEDEN · {visibleRows}";
            SectionHandleDock.Visibility=visibleRows>0?Visibility.Visible:Visibility.Collapsed;
            _sectionHandleDockMask=mask;
        }
        // With nothing displayed, the dock and all grips are hidden and no camera work is done.
        if(mask==0){
            if(SectionHandleDock.Visibility!=Visibility.Collapsed)
                SectionHandleDock.Visibility=Visibility.Collapsed;
            HideSectionGrips();
            return;
        }
        // If the view is narrower or shorter than 2, no projection is built and the row arrows get
        // no rotation.
        bool hasView=GLView.ActualWidth>=2&&GLView.ActualHeight>=2;
        var viewProjection=hasView
            ?BuildViewProj((int)GLView.ActualWidth,(int)GLView.ActualHeight):Matrix4.Identity;
        int activeFace=_faceDrag?_dragFace:_selectedFace;
        int hoverFace=EffectiveSectionHover;
        for(int face=0;face<6;face++){
            if((mask&(1<<face))==0)continue;                   // row was collapsed above
            var row=_sectionHandleDockRows[face];
            var dockCue=SectionDirectionCue.Screen;
            row.Rotation.Angle=hasView?SectionHandleVisualAngle(face,ref viewProjection,out dockCue):0;
            string planeName=SectionPlaneName(face);
            // The number is the row's visible order plus one, so the third visible row reads "3 ·
            // " plus the plane name, the same numbering as SectionDockNumber.
            string label=$"{_sectionHandleRowOrder[face]+1} · {planeName}";
            bool labelChanged=!string.Equals(row.Label.Text,label,StringComparison.Ordinal);
            if(labelChanged){
                row.Label.Text=label;
                // The tooltip is rebuilt only when the label changes. Canonical planes name the
                // clipped side, and oblique planes name their main direction.
                row.Label.ToolTip=SectionPlaneMatchesCanonicalDirection(face)
                    ?("Weggeknipte kant: "+planeName.ToLowerInvariant()+" · klik om deze doorsnede te kiezen")
                    :("Schuin snijvlak · hoofdrichting "+FaceName[SectionCanonicalSlot(face)]+" · klik om te kiezen");
            }
            float shownPosition=GetSectionFaceProjection(face);
            // The position text is recomputed only when the label or the section position has
            // changed.
            if(labelChanged||shownPosition!=_sectionDockShownPosition[face]){
                row.Position.Text=SectionPositionText(face);
                _sectionDockShownPosition[face]=shownPosition;
            }
            // Selection takes precedence over hover in every brush choice below.
            bool isSel=face==activeFace,isHov=face==hoverFace;
            row.Root.Background=isSel?SectionHandleRowSelected:isHov?SectionHandleRowHover:Brushes.Transparent;
            row.Root.BorderBrush=isSel?SectionHandleBorderSelected:isHov?SectionHandleBorderActive:Brushes.Transparent;
            row.Glyph.BorderBrush=isSel?SectionHandleBorderSelected:isHov?SectionHandleBorderActive:SectionHandleBorderNormal;
            var arrowBrush=isSel?SectionHandleArrowNormal:isHov?SectionHandleLabelActive:SectionHandleLabelNormal;
            row.ArrowPath.Stroke=arrowBrush;
            ApplySectionDirectionVisual(row.ArrowCanvas,row.DepthCue,dockCue,arrowBrush);
            row.Label.Foreground=isSel||isHov?SectionHandleLabelActive:SectionHandleLabelNormal;
            row.Label.FontWeight=isSel?FontWeights.Bold:FontWeights.SemiBold;
        }
        // The hint follows _selectedFace alone, not a face being dragged.
        string hint=IsSectionSlotSelectable(_selectedFace)
            ?"↑ ↓ of Ctrl+scroll verschuift · Delete verwijdert · ⇅ draait om"
            :"Sleep een greep in het model · klik een regel om te kiezen";
        if(!string.Equals(SectionHandleDockHint.Text,hint,StringComparison.Ordinal))
            SectionHandleDockHint.Text=hint;
        // Grips follow the current camera.
        RefreshSectionGrips();
        ApplySectionGripVisuals(activeFace,hoverFace);
    }
    void RefreshSectionGrips(){
        // Every flag is cleared first, so faces skipped below stay without a grip until the next
        // refresh.
        Array.Clear(_sectionGripVisible);
        if(!_boxOn)return;
        double w=GLView.ActualWidth,h=GLView.ActualHeight;
        if(w<2||h<2)return;
        int mask=SectionDisplayMask();
        for(int face=0;face<6;face++){
            if((mask&(1<<face))==0)continue;
            if(!TryGetSectionGripAnchor(face,out var anchor,out var normal))continue;
            if(!ProjectToViewport(anchor,out var center,out float depth))continue;
            // An anchor that projects outside the view area gets no grip.
            if(center.X<0||center.Y<0||center.X>w||center.Y>h)continue;
            _sectionGripVisible[face]=true;
            _sectionGripCenters[face]=center;
            _sectionGripWorld[face]=anchor;
            _sectionGripNormals[face]=normal;
            _sectionGripDepth[face]=depth;
            _sectionGripAngle[face]=0;
            var cameraViewDir=SectionViewDirection(anchor);
            float screenDot=Vector3.Dot(normal,cameraViewDir);
            // By default, a normal pointing toward the viewer (negative dot with the view
            // direction) gives ShownSide, and otherwise HiddenSide.
            _sectionGripCue[face]=screenDot<0?SectionDirectionCue.ShownSide:SectionDirectionCue.HiddenSide;
            // When the normal lies near the screen plane, a point further along it, at max(1, 5%
            // of depth) (2 units at depth 40), is projected, and the arrow is turned toward it
            // using atan2 in degrees with screen Y down. If the tip coincides with the centre, the
            // side cue stays.
            if(MathF.Abs(screenDot)<=SectionGripFaceOnDot&&
               ProjectToViewport(anchor+normal*MathF.Max(1,depth*.05f),out var arrowTip,out _)&&
               (arrowTip-center).LengthSquared>1e-6){
                _sectionGripCue[face]=SectionDirectionCue.Screen;
                _sectionGripAngle[face]=NormalizeSectionHandleAngle(
                    Math.Atan2(arrowTip.Y-center.Y,arrowTip.X-center.X)*180/Math.PI);
            }
        }
    }
    bool TryHitSectionGrip(Point point,out int face){
        face=-1;if(!_boxOn)return false;
        // Grips are refreshed first so the hit test uses the current camera.
        RefreshSectionGrips();
        float nearest=float.PositiveInfinity;
        for(int i=0;i<6;i++){
            if(!_sectionGripVisible[i])continue;
            // 16 px pick radius; the nearest grip wins.
            if((point-_sectionGripCenters[i]).LengthSquared>SectionGripHitRadius*SectionGripHitRadius)continue;
            // Among overlapping grips, the one with the smallest depth, nearest the camera, wins.
            if(_sectionGripDepth[i]>=nearest)continue;
            nearest=_sectionGripDepth[i];face=i;
        }
        return face>=0;
    }
    void ApplySectionGripVisuals(int activeFace,int hover){
        Span<int>draw=stackalloc int[6];int drawCount=0;
        for(int i=0;i<6;i++)if(_sectionGripVisible[i])draw[drawCount++]=i;
        // An insertion sort orders the visible faces by depth, farthest first, so the z-index
        // assigned next grows toward the camera and nearer grips draw on top.
        for(int i=1;i<drawCount;i++){int item=draw[i],j=i-1;while(j>=0&&_sectionGripDepth[draw[j]]<_sectionGripDepth[item]){draw[j+1]=draw[j];j--;}draw[j+1]=item;}
        for(int i=0;i<drawCount;i++)_sectionGripZ[draw[i]]=i;
        // Grips draw at 45% opacity when SectionGripsInteractive is false.
        double opacity=SectionGripsInteractive?1:.45;
        for(int i=0;i<_sectionGrips.Length;i++){
            var view=_sectionGrips[i];
            if(!_sectionGripVisible[i]){
                if(view.Root.Visibility!=Visibility.Collapsed)view.Root.Visibility=Visibility.Collapsed;
                continue;
            }
            bool sel=i==activeFace,hov=i==hover;
            var center=_sectionGripCenters[i];
            // Canvas positions set the top-left corner, so half of SectionGripSize is subtracted
            // to centre the grip on its anchor.
            Canvas.SetLeft(view.Root,center.X-SectionGripSize/2);
            Canvas.SetTop(view.Root,center.Y-SectionGripSize/2);
            // Selected and hovered grips get 21 and 20, above the 0–5 range from sorting, so they
            // draw over the rest.
            int zIndex=sel?21:hov?20:_sectionGripZ[i];
            if(Panel.GetZIndex(view.Root)!=zIndex)Panel.SetZIndex(view.Root,zIndex);
            view.Rotation.Angle=_sectionGripAngle[i];
            var stroke=sel?SectionHandleArrowNormal:SectionHandleLabelActive;
            view.Shaft.Stroke=stroke;view.Head.Fill=stroke;
            ApplySectionDirectionVisual(view.ArrowCanvas,view.DepthCue,_sectionGripCue[i],stroke);
            view.Disc.Fill=sel?SectionGripFillSelected:hov?SectionGripFillHover:SectionGripFillNormal;
            view.Disc.Stroke=sel?SectionHandleBorderSelected:SectionHandleBorderActive;
            view.Disc.StrokeThickness=sel||hov?2.4:1.6;
            double scale=hov?1.14:1;view.Scale.ScaleX=scale;view.Scale.ScaleY=scale;
            view.Root.Opacity=opacity;if(view.Root.Visibility!=Visibility.Visible)view.Root.Visibility=Visibility.Visible;
        }
    }
    void HideSectionGrips(){
        // The visibility flags are cleared along with the views, leaving the same state as a
        // refresh that finds no grips.
        Array.Clear(_sectionGripVisible);
        foreach(var view in _sectionGrips)
            if(view.Root.Visibility!=Visibility.Collapsed)view.Root.Visibility=Visibility.Collapsed;
    }
    /// <summary>
    /// Setting the same face again does nothing; a change marks the box dirty and wakes rendering
    /// so the highlight follows.
    /// </summary>
    void SetSectionGripHover(int face){
        if(face==_hoverFace)return;
        _hoverFace=face;_boxDirty=true;Wake(true);
    }
    void SetSectionDockHover(int face){
        if(face==_dockHoverFace)return;
        _dockHoverFace=face;_boxDirty=true;Wake(true);
    }
    /// <summary>
    /// With faces 0, 2, 3 and 5 displayed, slot 3 returns 3. The result is never below 1, even when
    /// nothing is displayed.
    /// </summary>
    int SectionDockNumber(int slot){
        int mask=SectionDisplayMask(),count=0;
        for(int i=0;i<=slot&&i<6;i++)if((mask&(1<<i))!=0)count++;
        return Math.Max(1,count);
    }
    int SectionCanonicalSlot(int face){
        // Without a usable plane reference (none found, or a normal of near-zero length), the face
        // index clamped to 0–5 is used as the canonical slot.
        if(!TryGetSectionPlaneReference(face,out var anchor,out var normal)||normal.LengthSquared<=1e-12f)return Math.Clamp(face,0,5);
        return SectionSlotFromNormal(normal);
    }
    string SectionPlaneName(int face){
        // A plane that does not match its canonical direction is labelled "Schuin" instead of a
        // face name.
        return SectionPlaneMatchesCanonicalDirection(face)?FaceName[SectionCanonicalSlot(face)]:"Schuin";
    }
}
