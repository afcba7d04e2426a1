namespace UVCWindows
{
	#region FallbackInfo
	public class FallbackInfo
	{
		#region Public
		public byte fileNum = 0;
		#endregion
	}
	#endregion
}
