/*
 * Procedural gait and steering math for creatures. A repeating cycle taken from each GaitDef's
 * period drives body bob and roll, per-limb stance and swing phases solved with two-bone inverse
 * kinematics, and wheel spin. Pace scales speed over a slower cycle according to route style.
 * Route shifts an intermediate point sideways with a sine offset and keeps that detour only if it
 * lands on the NavMesh with a clear line from the start.
 */
using UnityEngine;using UnityEngine.AI;
namespace AfterHours;

internal static class Locomotion
{
    /// <summary>
    /// Any period below 0.4 is treated as 0.4, so the 0–1 cycle repeats no faster than every 0.4
    /// time units.
    /// </summary>
    private static float Cycle(GaitDef g,float t)=>Mathf.Repeat(t/Mathf.Max(.4f,g.period),1f);
    /// <summary>
    /// Horizontal speed relative to nominal speed, clamped to 0–3; for example, 3 units per second
    /// at speed 2 gives 1.5.
    /// </summary>
    internal static float StrideRate(Vector3 velocity,float speed,bool immobilized)=>immobilized?0f:Mathf.Clamp(new Vector2(velocity.x,velocity.z).magnitude/Mathf.Max(.1f,speed),0f,3f);
    /// <summary>
    /// Converts distance travelled into degrees for a 0.134 radius. Without a stride it uses speed
    /// directly; otherwise it uses stride divided by the stance time.
    /// </summary>
    internal static float WheelAngle(GaitDef g,float t,float speed)=>(g.stride<=0f?t*speed:t*g.stride/(g.period*(g.gait=="scuttle"?.62f:.68f)))/.134f*57.29578f;

    internal static Vector3 Body(GaitDef g,float t,float moving)
    {
        float wave=Mathf.Sin(Cycle(g,t)*Mathf.PI*2f);
        float lift=g.gait=="hop"?Mathf.Pow(Mathf.Max(0f,wave),1.3f)*g.bob:g.gait=="hover"?g.bob*(.6f+.4f*wave):Mathf.Abs(wave)*g.bob;
        return new Vector3(g.gait=="waddle"||g.gait=="rock"?wave*g.roll*.006f:0f,lift,0f)*moving;
    }

    internal static void Limb(GaitDef g,LimbDef l,float t,float moving,float bodyHeight,Vector3 poseOffset,Quaternion poseRotation,out Vector3 pivot,out Quaternion rotation)
    {
        Vector3 hip=Assets.V(l.hip),knee=Assets.V(l.knee),foot=Assets.V(l.foot),target=foot;
        float phase=Mathf.Repeat(Cycle(g,t)+l.phase,1f),stance=g.gait=="scuttle"?.62f:.68f,swing,raise;
        // Stance drags the foot linearly from +0.5 to -0.5 of a stride; swing returns it along a
        // smoothstep while raise follows a half sine.
        if(phase<stance){swing=.5f-phase/stance;raise=0f;}
        else{float k=(phase-stance)/(1f-stance);swing=-.5f+k*k*(3f-2f*k);raise=Mathf.Sin(k*Mathf.PI);}
        // A limp scales stride and lift to 0.48 on limbs with a negative side.
        float weight=g.gait=="limp"&&l.side<0?.48f:1f;
        if(g.gait=="hop"){swing=Mathf.Sin(Cycle(g,t)*Mathf.PI*2f)*.35f;raise=Mathf.Max(0f,Mathf.Sin(Cycle(g,t)*Mathf.PI*2f));}
        if(g.gait=="roll"){swing=0f;raise=0f;}
        if(g.gait=="crab")target.x+=swing*g.stride*moving;else target.z+=swing*g.stride*moving*weight;
        target.y+=raise*g.lift*moving*weight-bodyHeight;
        // The target is moved into the pose's local frame so it matches the rest-pose hip, knee
        // and foot.
        target=Quaternion.Inverse(poseRotation)*(target-poseOffset);
        float upper=(knee-hip).magnitude,lower=(foot-knee).magnitude;
        // Reach is clamped just under full leg length so that the law-of-cosines solve below
        // always has a solution.
        Vector3 reach=target-hip;float distance=Mathf.Clamp(reach.magnitude,.02f,upper+lower-.0001f);reach.Normalize();
        // The bend direction comes from the rest knee, made perpendicular to reach; a straight
        // rest leg falls back to forward projected off the reach axis.
        Vector3 bend=knee-(hip+foot)*.5f;bend-=Vector3.Dot(bend,reach)*reach;
        if(bend.sqrMagnitude<1e-5f)bend=Vector3.ProjectOnPlane(Vector3.forward,reach);
        bend.Normalize();
        // along is the hip-to-knee distance measured along reach; for example, upper 0.5, lower
        // 0.5 and distance 0.8 give along 0.4 and a sideways knee offset of 0.3.
        float along=(upper*upper-lower*lower+distance*distance)/(2f*distance);
        Vector3 joint=hip+reach*along+bend*Mathf.Sqrt(Mathf.Max(0f,upper*upper-along*along));
        target=hip+reach*distance;
        // Upper limbs rotate about the hip and lower limbs about the solved knee; any other role
        // returns the foot target with no rotation.
        if(l.role=="upper"){pivot=hip;rotation=Quaternion.FromToRotation(knee-hip,joint-hip);return;}
        if(l.role=="lower"){pivot=joint;rotation=Quaternion.FromToRotation(foot-knee,target-joint);return;}
        pivot=target;rotation=Quaternion.identity;
    }

    internal static void Limb(GaitDef g,LimbDef l,float t,float moving,float bodyHeight,out Vector3 pivot,out Quaternion rotation)=>Limb(g,l,t,moving,bodyHeight,Vector3.zero,Quaternion.identity,out pivot,out rotation);

    internal static float Pace(GaitDef g,float time)
    {
        if(g==null)return 1f;
        // Pace runs on a cycle 1.9 periods long; for example, burst moves at 0.13 for the first
        // 22% and at 1.12 after that.
        float cycle=Mathf.Repeat(time/(g.period*1.9f),1f);
        return g.route switch
        {
            "burst"=>cycle<.22f?.13f:1.12f,
            "hesitate"=>cycle>.74f?.08f:.95f,
            "stutter"=>cycle<.13f||cycle>.3f&&cycle<.42f||cycle>.62f&&cycle<.72f?.04f:1.05f,
            "hop"=>cycle<.27f?.08f:1.15f,
            "deliberate"=>.82f+.18f*Mathf.Abs(Mathf.Sin(cycle*Mathf.PI*2f)),
            _=>1f
        };
    }

    internal static Vector3 Route(GaitDef g,Vector3 from,Vector3 goal,float time,int index)
    {
        if(g==null||g.route=="human")return goal;
        Vector3 flat=goal-from;flat.y=0f;float distance=flat.magnitude;
        // Goals closer than 1.6 on the flat plane are returned directly.
        if(distance<1.6f)return goal;
        Vector3 side=Vector3.Cross(Vector3.up,flat.normalized);
        float offset=g.route switch{"weave"=>Mathf.Sin(time*1.1f+index)*.8f,"sinuous"=>Mathf.Sin(time*.65f+index)*.45f,"orbit"=>Mathf.Sin(time*.5f+index)*1.25f,_=>0f};
        // The probe lies 2.5 units from the start toward the goal, or at the goal when it is
        // nearer, plus the sideways offset.
        Vector3 probe=Vector3.Lerp(from,goal,Mathf.Min(1f,2.5f/distance))+side*offset;
        if(Mathf.Abs(offset)>.01f&&NavMesh.SamplePosition(probe,out var hit,.55f,NavMesh.AllAreas)&&!NavMesh.Raycast(from,hit.position,out _,NavMesh.AllAreas))return hit.position;
        return goal;
    }
}
