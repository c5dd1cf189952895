/*
 * Supplies a skin name and description as a two-string array.
 */
namespace DevExpress.UserSkins
{
    public class MelnoRixEfbSkins
    {
      public MelnoRixEfbSkins()
{
}


		public string[] SkinInfo1
{
get
{
// Each read builds a new array, so caller edits don't persist.
return new string[]{"Efb Dark Style", 
"efb dark style."};
}
}
    }
}
