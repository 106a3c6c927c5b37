// One row of the rank list: rank, name and distance of a rider.
using TELVERIAGameKit.Entites;
using UnityEngine;
using UnityEngine.UI;

public class RankUserItem : MonoBehaviour
{
    public Image backgroundImage;
    public Text rankText;
    public Text nameText;
    public Text distanceText;
    public RankUser user;
}
