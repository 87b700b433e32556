namespace Thea2.Common
{
}
