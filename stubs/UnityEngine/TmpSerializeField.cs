namespace UnityEngine { public class SerializeField : System.Attribute { } }
