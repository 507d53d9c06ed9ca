/*
 * Wraps one System.Random per Randomizer and adds a helper that builds random strings from
 * lowercase letters and digits.
 */
namespace VALMEBEX
{
using System;
using System.Text;

public class Randomizer
{
	static string RandomCharset = "abcdefghijklmnopqrstuvwxyz0123456789";
	System.Random Random = new System.Random();
	
	public int Next()
	{
		return Random.Next();
	}
	
	public int Next(int maxValue)
	{
		return Random.Next(maxValue);
	}
	
	public int Next(int minValue, int maxValue)
	{
		return Random.Next(minValue, maxValue);
	}
	
	public void NextBytes(byte[] buffer)
	{
		Random.NextBytes(buffer);
	}
	
	public double NextDouble()
	{
		return Random.NextDouble();
	}
	
	/// <summary>
	/// Each of the size characters is drawn with Next(36), an index from 0 to 35 into the charset;
	/// a size of 0 or less gives an empty string.
	/// </summary>
	public string RandomString(int size)
	{
		StringBuilder builder = new StringBuilder();
		for (int i = 0;i < size;i++) builder.Append(RandomCharset[Next(RandomCharset.Length)]);
		return builder.ToString();
	}
}
}
