// The glass progress band of GlassEffect. OpticalGlass.ps is this shader as ps_2_0 bytecode, written
// from the listing at the end; on Windows, fxc /T ps_2_0 /E main /Fo OpticalGlass.ps OpticalGlass.fx
// builds the same shader (with a constant table and perhaps other registers).
// Colours are premultiplied: outside the completed band everything is (0, 0, 0, 0).

sampler2D Input : register(s0);  // the progress rectangle's fill: backdrop and pattern, never text
float4 Geometry : register(c0);  // width, height, progress from 0 to 1, radius of the band's end
float4 Tint : register(c1);      // red, green, blue from 0 to 1, weight

float4 main(float2 uv : TEXCOORD0) : COLOR
{
    float2 p = uv * Geometry.xy;
    // How far the pixel lies past the centres of the rounded corners at the band's leading end.
    float2 q;
    q.x = p.x - (Geometry.z * Geometry.x - Geometry.w);
    q.y = abs(p.y - Geometry.y * 0.5) - (Geometry.y * 0.5 - Geometry.w);
    // Distance to the leading edge, negative inside; the top and bottom edges don't count, so
    // only the leading end gets a rim.
    float d = length(max(q, 0)) + min(q.x, 0) - Geometry.w;
    float coverage = saturate(0.5 - d);
    // 0 from 24 px inside the edge, growing to 1 at it.
    float rim = saturate(d / 24 + 1);
    rim *= rim;
    float4 refracted = tex2D(Input, float2(uv.x - rim * (12 / Geometry.x), uv.y));
    // A faint glass: the tint with the weight as its opacity; the rim lays the input over it.
    float4 glass = float4(Tint.rgb * Tint.a, Tint.a);
    return (rim * (refracted - glass * refracted.a) + glass) * coverage;
}

// The listing that OpticalGlass.ps holds, token by token:
//     ps_2_0
//     def c2, 0.5, 0, 1, 0.0416666679
//     def c3, 12, 0, 0, 0
//     dcl t0.xy
//     dcl_2d s0
//     mul r0.xy, t0, c0                 // p
//     mad r1.x, c0.z, c0.x, -c0.w       // progress * width - radius
//     add r1.x, r0.x, -r1.x             // q.x
//     mad r1.y, c0.y, -c2.x, r0.y       // p.y - height / 2
//     abs r1.y, r1.y
//     mad r2.x, c0.y, c2.x, -c0.w       // height / 2 - radius
//     add r1.y, r1.y, -r2.x             // q.y
//     max r2.xy, r1, c2.y               // max(q, 0)
//     dp2add r2.x, r2, r2, c2.y
//     rsq r2.x, r2.x
//     rcp r2.x, r2.x                    // its length
//     min r2.y, r1.x, c2.y              // min(q.x, 0)
//     add r2.x, r2.x, r2.y
//     add r2.x, r2.x, -c0.w             // d
//     add_sat r3.w, -r2.x, c2.x         // coverage
//     mad_sat r2.y, r2.x, c2.w, c2.z    // rim
//     mul r2.y, r2.y, r2.y              // rim * rim
//     rcp r2.z, c0.x
//     mul r2.z, r2.z, c3.x              // 12 / width
//     mad r4.x, -r2.y, r2.z, t0.x       // shifted u
//     mov r4.y, t0.y
//     texld r4, r4, s0                  // refracted
//     mul r5.xyz, c1, c1.w
//     mov r5.w, c1.w                    // glass
//     mad r4, -r5, r4.w, r4             // refracted - glass * refracted.a
//     mad r4, r2.y, r4, r5              // + glass
//     mul r4, r4, r3.w                  // * coverage
//     mov oC0, r4
