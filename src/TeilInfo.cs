namespace CMS21_Multiplayer
{
    public class TeilInfo
    {
    }
}
