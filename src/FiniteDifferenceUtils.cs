/*
 * Backward finite-difference formulas estimate first and second derivatives at the newest of
 * equally spaced samples, where f[0] is the newest sample, f[k] the sample k steps earlier and h
 * the step size. Each formula comes in float and Vector3 forms with identical coefficients; the
 * four-sample versions are the most accurate. Test checks the four-sample formulas against the
 * analytic derivatives of random per-axis sine waves.
 */
using UnityEngine;
using System.Collections.Generic;

public class FiniteDifferenceUtils : MonoBehaviour
{

    [ContextMenu("Test Finite Difference")]
    public void Test()
    {
        List<Vector3> fs = new List<Vector3> { };
        List<Quaternion> rots = new List<Quaternion> { };

        float dx = Random.Range(0.0f, 2.0f * Mathf.PI);
        float dy = Random.Range(0.0f, 2.0f * Mathf.PI);
        float dz = Random.Range(0.0f, 2.0f * Mathf.PI);
        float drot = Random.Range(0.0f, 2.0f * Mathf.PI);

        float fx = Random.Range(0.5f, 2.0f * Mathf.PI);
        float fy = Random.Range(0.5f, 2.0f * Mathf.PI);
        float fz = Random.Range(0.5f, 2.0f * Mathf.PI);
        float frot = Random.Range(0.5f, 2.0f * Mathf.PI);

        Debug.LogFormat("dx={0} dy={1} dz={2}  fx={3} fy={4} fz={5}", dx, dy, dz, fx, fy, fz);

        for (int i = 0; i < 10; i++)
        {
            // Samples are 0.01 apart; the first three iterations only fill the history, so seven
            // comparisons are logged.
            float h = 0.01f;
            float t = (float)(i) * h;
            Vector3 f = new Vector3( Mathf.Sin(t*fx + dx),
                                    Mathf.Sin(t*fy + dy),
                                    Mathf.Sin(t*fz + dz));
            Vector3 f1 = new Vector3( fx* Mathf.Cos(t * fx + dx),
                                    fy * Mathf.Cos(t * fy + dy),
                                    fz * Mathf.Cos(t * fz + dz));
            Vector3 f2 = new Vector3(-fx * fx * Mathf.Sin(t * fx + dx),
                                    -fy * fy * Mathf.Sin(t * fy + dy),
                                    -fz * fz * Mathf.Sin(t * fz + dz));

            // Inserting at the front keeps the list newest-first, the order the Backward_ methods
            // expect, and trimming holds it to four samples.
            fs.Insert(0, f);

            while (fs.Count > 4)
                fs.RemoveAt(fs.Count - 1);

            if (fs.Count == 4)
            {
                Vector3 f1_2 = Backward_1_DerivativeFromFourSamp(fs.ToArray(), h);
                Vector3 f2_2 = Backward_2_DerivativeFromFourSamp(fs.ToArray(), h);

                // Errors are measured against the analytic derivative at t, the time of the newest
                // sample.
                float e1 = Vector3.Distance(f1, f1_2);
                float e2 = Vector3.Distance(f2, f2_2);


                Debug.LogFormat("firstDerivErr {0}, {1}     secondDerivErr={2}, {3}  err1:{4} err2:{5}  f={6}", f1, f1_2, f2, f2_2, e1, e2, f);
            }
        }
    }

    /// <summary>
    /// Third-order estimate needing at least four entries. For f(t)=t^2 sampled at t=3,2,1,0 with
    /// h=1, values 9,4,1,0 give 16.5-12+1.5-0 = 6, exactly f'(3).
    /// </summary>
    public static float Backward_1_DerivativeFromFourSamp( float[] f, float h)
    {
        return (
                f[0] * 11.0f/6.0f -
                f[1] * 3.0f + 
                f[2] * 3.0f/2.0f - 
                f[3] * 1.0f/3.0f
                ) / h;
    }

    public static Vector3 Backward_1_DerivativeFromFourSamp(Vector3[] f, float h)
    {
        return (
                f[0] * 11.0f / 6.0f -
                f[1] * 3.0f +
                f[2] * 3.0f / 2.0f -
                f[3] * 1.0f / 3.0f
                ) / h;
    }


    /// <summary>
    /// Second-order estimate needing at least three entries; with 9,4,1 and h=1 it gives 13.5-8+0.5
    /// = 6.
    /// </summary>
    public static float Backward_1_DerivativeFromThreeSamp(float[] f, float h)
    {
        return ( f[0] * 3.0f / 2.0f
                - f[1] * 2.0f  
                + f[2] * 1.0f / 2.0f)/h;
    }

    public static Vector3 Backward_1_DerivativeFromThreeSamp(Vector3[] f, float h)
    {
        return (f[0] * 3.0f / 2.0f
                - f[1] * 2.0f
                + f[2] * 1.0f / 2.0f) / h;
    }


    /// <summary>
    /// First-order estimate; with 9,4 and h=1 it gives 5 against the exact 6.
    /// </summary>
    public static float Backward_1_DerivativeFromTwoSamp(float[] f, float h)
    {
        return (f[0] - f[1])/h;
    }

    public static Vector3 Backward_1_DerivativeFromTwoSamp(Vector3[] f, float h)
    {
        return (f[0] - f[1]) / h;
    }

    /// <summary>
    /// Second-order estimate of the second derivative; with 9,4,1,0 and h=1 it gives 18-20+4-0 = 2,
    /// exact for t^2.
    /// </summary>
    public static float Backward_2_DerivativeFromFourSamp(float[] f, float h)
    {
        return (
                f[0] *  2.0f -
                f[1] *  5.0f +
                f[2] *  4.0f -
                f[3] 
                ) / (h*h);
    }

    public static Vector3 Backward_2_DerivativeFromFourSamp(Vector3[] f, float h)
    {
        return (
                f[0] * 2.0f -
                f[1] * 5.0f +
                f[2] * 4.0f -
                f[3]
                ) / (h * h);
    }


    /// <summary>
    /// First-order estimate of the second derivative; with 9,4,1 and h=1 it gives 9-8+1 = 2.
    /// </summary>
    public static float Backward_2_DerivativeFromThreeSamp(float[] f, float h)
    {
        return (f[0]
                 - f[1] * 2.0f
                 + f[2]) 
                 / (h * h);
    }

    public static Vector3 Backward_2_DerivativeFromThreeSamp(Vector3[] f, float h)
    {
        return (f[0]
                 - f[1] * 2.0f
                 + f[2])
                 / (h * h);
    }
}
