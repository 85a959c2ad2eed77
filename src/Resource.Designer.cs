#pragma warning disable 1591

namespace TelroVel.Droid {
	
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.2.2.120")]
	public partial class Resource {
		static Resource() {
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
		
		public partial class Drawable
		{
			public const int rounded_frame_dummy = 0x7f020000;
			public const int logo = 0x7f020001;
		}
		
		public partial class Id
		{
			public const int previewView = 0x7f050000;
		}
		
		public partial class Layout
		{
			public const int fragment_rbcapture = 0x7f030000;
		}
	}
}
