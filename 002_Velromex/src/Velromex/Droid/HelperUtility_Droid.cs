namespace PrileLix.Droid
{
}
