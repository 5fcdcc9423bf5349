/*
 * The server gives each player a random colour and moves it by a synced input vector; the owning
 * client supplies keyboard axes and makes the camera follow it. The colour hook tints the mesh on
 * clients.
 */
using UnityEngine;
using Mirror;

public class Player : NetworkBehaviour
{
    [SerializeField] private float movingSpeed;
    [SyncVar] private Vector2 input;
    [SyncVar(hook = nameof(OnColorChanged))] private Color color;

    private void Start()
    {
        if (isServer) SetPlayer();
        if (isLocalPlayer) FindObjectOfType<CameraFollower>().SetTarget(transform);
    }

	private void SetPlayer()
    {
        color = new Color(Random.Range(0f, 1f), Random.Range(0f, 1f), Random.Range(0f, 1f));
    }

    private void OnColorChanged(Color oldValue, Color newValue)
    {
        GetComponent<MeshRenderer>().material.color = newValue;
    }

    private void Update()
    {
        if (isLocalPlayer)
        {
            Vector2 _input = new Vector2(Input.GetAxis("Horizontal"), Input.GetAxis("Vertical"));
            // A host writes input directly; a remote client must send it by command.
            if (isServer) input = _input;
            else CmdSetInput(_input);
        }

        if (isServer)
        {
            Vector3 _direction = new Vector3(input.x, 0, input.y);
            transform.Translate(_direction * movingSpeed * Time.deltaTime);
        }
    }

    [Command] private void CmdSetInput(Vector2 _input) { input = _input; }
}
