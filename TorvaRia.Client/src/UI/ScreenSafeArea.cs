/*
 * Keeps the share of screen height that HUD bars take at the top and bottom, and derives a safe
 * rectangle from it. KeepOnScreen projects a world anchor through an orthographic camera, clamps
 * it into that rectangle in pixels, and turns the pixel shift back into world space along the
 * camera's axes. SetHudInsets and Reset write the static shares that Rect and KeepOnScreen read.
 */
using Godot;
namespace TorvaRia.Client.UI;
internal static class ScreenSafeArea
{
    internal const float DefaultTopShare=0.07777778f,DefaultBottomShare=0.14814815f,EdgeShare=0.011111111f,AttachedHoldShare=0.15f;
    public static float TopShare{get;private set;}=DefaultTopShare;
    public static float BottomShare{get;private set;}=DefaultBottomShare;
    /// <summary>
    /// Zero, negative or NaN heights and non-finite insets are ignored. For example, 60 px on a
    /// 1080 px screen gives 60/1080 + 0.0111 ≈ 0.067, and each share is capped at 0.25.
    /// </summary>
    public static void SetHudInsets(float topPixels,float bottomPixels,float screenHeight){if(!(screenHeight>0f)||!float.IsFinite(topPixels)||!float.IsFinite(bottomPixels))return;TopShare=Mathf.Clamp(topPixels/screenHeight+EdgeShare,0f,.25f);BottomShare=Mathf.Clamp(bottomPixels/screenHeight+EdgeShare,0f,.25f);}
    internal static void Reset(){TopShare=DefaultTopShare;BottomShare=DefaultBottomShare;}
    public static Rect2 Rect(Vector2 size)
    {
        float inset=EdgeShare*size.Y,top=TopShare*size.Y,bottom=BottomShare*size.Y;
        // Width and height are floored at zero, so small screens never give a negative rectangle.
        return new Rect2(inset,top,Mathf.Max(0f,size.X-2f*inset),Mathf.Max(0f,size.Y-top-bottom));
    }
    public static Vector3 KeepOnScreen(Camera3D camera,Vector3 anchor,Vector3 centre,float radius,float above,float below,float halfWidth,bool attached=false)
    {
        if(camera==null||!camera.IsInsideTree()||camera.Projection!=Camera3D.ProjectionType.Orthogonal||!(camera.Size>0f))return anchor;
        Vector2 viewport=camera.GetViewport().GetVisibleRect().Size;
        if(viewport.X<1f||viewport.Y<1f)return anchor;
        // For example, a 1080 px viewport with Size 20 gives 54 pixels per world unit.
        float pixelsPerUnit=viewport.Y/camera.Size;
        Vector2 point=camera.UnprojectPosition(anchor),body=camera.UnprojectPosition(centre);
        Basis basis=camera.GlobalTransform.Basis.Orthonormalized();
        // The radius is clamped to 0–25 world units, and a non-finite radius counts as 0.
        float bodyRadius=(float.IsFinite(radius)?Mathf.Clamp(radius,0f,25f):0f)*pixelsPerUnit;
        Rect2 bodyBounds=new(body-new Vector2(bodyRadius,bodyRadius),new Vector2(2f*bodyRadius,2f*bodyRadius));
        // If the body is entirely off-screen, the anchor is returned unchanged.
        if(!bodyBounds.Intersects(new Rect2(Vector2.Zero,viewport),true))return anchor;
        Rect2 safe=Rect(viewport);
        float minX=safe.Position.X+halfWidth,maxX=safe.End.X-halfWidth,minY=safe.Position.Y+above,maxY=safe.End.Y-below;
        // A label wider or taller than the safe area is pinned to the area's centre on that axis.
        if(minX>maxX)minX=maxX=safe.GetCenter().X;
        if(minY>maxY)minY=maxY=safe.GetCenter().Y;
        Vector2 target=new(Mathf.Clamp(point.X,minX,maxX),Mathf.Clamp(point.Y,minY,maxY));
        if(attached){
            // When attached, the target can move only as far as a hold margin (15% of viewport
            // height, for example 162 px at 1080) inside the body's projected edges. The vertical
            // extent is scaled by the camera tilt. The original point always stays within the
            // allowed range.
            float vertical=bodyRadius*Mathf.Abs(basis.Y.Z),hold=AttachedHoldShare*viewport.Y;
            target=new Vector2(Mathf.Clamp(target.X,Mathf.Min(point.X,body.X-bodyRadius+hold),Mathf.Max(point.X,body.X+bodyRadius-hold)),Mathf.Clamp(target.Y,Mathf.Min(point.Y,body.Y-vertical+hold),Mathf.Max(point.Y,body.Y+vertical-hold)));
        }
        if(target==point)return anchor;
        Vector2 delta=(target-point)/pixelsPerUnit;
        // Screen Y grows downward, so the vertical shift is subtracted along the camera's up axis.
        return anchor+basis.X*delta.X-basis.Y*delta.Y;
    }
}
