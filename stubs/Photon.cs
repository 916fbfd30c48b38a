// 替身：Photon PUN 2（PhotonNetwork、PhotonView、玩家与自定义属性）。真实的网络与服务器不在此处；
// 房间状态由示例像服务器那样设置，PhotonView.RPC 像 PUN 对 RpcTarget.All 那样在本机立即调用 view 所在物体上的 [PunRPC] 方法。
using System;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : System.Collections.Generic.Dictionary<object, object> { }
}

namespace Photon.Realtime
{
    public class Player
    {
        public ExitGames.Client.Photon.Hashtable CustomProperties { get; } = new ExitGames.Client.Photon.Hashtable();

        // 合并进自己的属性（服务器再同步给房间里的其他人）
        public bool SetCustomProperties(ExitGames.Client.Photon.Hashtable propertiesToSet)
        {
            // Merged at once here, and a null value is stored. PUN removes keys whose value is
            // null.
            foreach (var pair in propertiesToSet) CustomProperties[pair.Key] = pair.Value;
            return true;
        }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        /// <summary>
        /// Settable here so the example can act as the server; PUN exposes these as read-only.
        /// </summary>
        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }
        public static Player MasterClient { get; set; }
        public static Player LocalPlayer { get; set; } = new Player();
    }

    public enum RpcTarget { All }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public class PhotonView : MonoBehaviour
    {
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (Component component in gameObject.components.ToArray())
                foreach (MethodInfo method in component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (method.Name == methodName && method.IsDefined(typeof(PunRPC)))
                        method.Invoke(component, BindingFlags.DoNotWrapExceptions, null, parameters, null);
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
    }
}
