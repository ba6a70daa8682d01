// Stand-in for PROJOLAP.DLL as the product ships it: it holds no code, only the file version
// (ProjOlap.csproj) that baPAEInstall compares with Project Server's own PROJOLAP.DLL.
namespace ZALVIVIA.Stubs
{
	internal class ProjOlap
	{
	}
}
