using UnityEngine;

public class GaussianDistribution
{
    //Box-Muller
       public static float generateGaussianNoise(float mean, float stdDev, out float extraRandOutput)
    {
        // This is the BoxMuller algorithm
        float epsilon = Mathf.Epsilon; //Very small number
        float twoPi = 2f * Mathf.PI;

        float u1;
        float u2;
        // Redraw while u1 is at or near zero, since Log(0) would make the radius infinite.
        do //Generate two uniform random values
        {
            u1 = Random.value;
            u2 = Random.value;
        }
        while (u1 <= 1e-019f); //Nonzero necessary for Log

        // Only z0 is scaled; extraRandOutput stays standard normal, with mean 0 and deviation 1.
        float z0 =Mathf.Sqrt(-2f * Mathf.Log(u1)) * Mathf.Cos(twoPi * u2);
        //The same pair gives a second independent value on the standard normal distribution
        extraRandOutput = Mathf.Sqrt(-2f * Mathf.Log(u1)) * Mathf.Sin(twoPi * u2);
        return z0 * stdDev + mean; //Normal Distribution
    }
}
