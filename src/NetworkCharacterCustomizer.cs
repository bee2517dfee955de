/*
 * Syncs character customization data over Netcode by turning it into JSON and moving it in
 * 1024-character chunks. The owner sends its data, once loaded and passed to
 * OnCharacterDataLoaded, to the server. The server rebuilds it, keeps it in a static map keyed by
 * owner client id and broadcasts the full JSON to every client. A client that neither owns the
 * object nor is the server asks on spawn for all stored entries, and the server sends each back in
 * chunks to that client alone. Both reassembly paths share the per-instance receivedChunks buffer
 * and the same in-order chunk rules.
 */
using Unity.Netcode;
using UnityEngine;
using CC;
using System.Linq;
using System.Collections.Generic;


public class NetworkCharacterCustomizer : NetworkBehaviour
{
    /// <summary>
    /// Set in OnNetworkSpawn from the same GameObject and told about this component; every later
    /// apply of received data goes through it.
    /// </summary>
    private CC.CharacterCustomizationNew characterCustomization;
    /// <summary>
    /// Partial transfers keyed by the client whose data they carry: on the server the sending
    /// owner, on a client the data owner named in the chunk. An entry lives from chunk 0 until the
    /// last chunk arrives or an out-of-place chunk removes it.
    /// </summary>
    private Dictionary<ulong, List<string>> receivedChunks = new Dictionary<ulong, List<string>>();


    private const int chunkSize = 1024; // Define chunk size for serialization

    public override void OnNetworkSpawn()
    {
        characterCustomization = GetComponent<CC.CharacterCustomizationNew>();
        characterCustomization.SetNetworkCharacterCustomizer(this);

        // The owner loads and sends its own data, and a pure client asks the server for what it
        // already holds. The server's copy of another player's object does neither, since it
        // receives that owner's data through the ServerRpc.
        if (IsOwner)
        {
            // Ensuring the characters Data gets applied
            characterCustomization.LoadCharacterDataAndThenSend();
        }
        else if (!IsServer)
        {
            RequestCharacterDataServerRpc();
        }
    }

    public override void OnNetworkDespawn()
    {
        // Remove character data to free memory when a client disconnects
        if (IsServer)
        {
            // networkCharacterData is static, so this removes the owner's entry from the one table
            // shared by every instance on the server.
            networkCharacterData.Remove(OwnerClientId);
            Debug.Log($"Removed character data for disconnected client {OwnerClientId}");
        }
    }

    public void OnCharacterDataLoaded(CC_CharacterData characterData)
    {
        // Sync current clients data
        if (IsOwner)
        {
            Debug.Log($"Owner client {OwnerClientId} sending character data to server...");

            // Convert CC_CharacterData to JSON
            string jsonData = JsonUtility.ToJson(characterData);
            SendCharacterDataInChunks(jsonData);
        }
    }
    /// <summary>
    /// Static, so it is one server-wide table of each owner's latest data, filled as transfers
    /// finish and read whenever a client requests all data.
    /// </summary>
    private static Dictionary<ulong, CC_CharacterData> networkCharacterData = new Dictionary<ulong, CC_CharacterData>();

    private void SendCharacterDataInChunks(string jsonData)
    {
        // Example: 2500 characters gives ceil(2.44) = 3 chunks, starting at 0, 1024 and 2048 with
        // lengths 1024, 1024 and 452. An empty string gives 0 chunks and sends nothing.
        int totalChunks = Mathf.CeilToInt((float)jsonData.Length / chunkSize);

        for (int i = 0; i < totalChunks; i++)
        {
            int start = i * chunkSize;
            int length = Mathf.Min(chunkSize, jsonData.Length - start);
            string chunk = jsonData.Substring(start, length);
            // Sent in index order; the receiver relies on that order and drops the transfer if a
            // chunk arrives out of place.
            SendCharacterDataChunkServerRpc(chunk, i, totalChunks);
        }
    }

    /// <summary>
    /// Default ServerRpc, so only the owner may call it, and the buffer key below is the object's
    /// owner rather than the call's sender.
    /// </summary>
    [ServerRpc]
    private void SendCharacterDataChunkServerRpc(string chunk, int chunkIndex, int totalChunks)
    {
        if (NetworkManager == null || !NetworkManager.IsListening)
            return;

        ulong clientId = this.OwnerClientId; // Explicitly ensure only this client's data is handled

        // Bad indices or counts are ignored without touching any partial transfer.
        if (totalChunks <= 0 || chunkIndex < 0 || chunkIndex >= totalChunks)
            return;

        // Chunks arrive in order over a reliable sequenced channel; index 0 starts a new transfer
        if (chunkIndex == 0 || !receivedChunks.TryGetValue(clientId, out List<string> chunks))
        {
            chunks = new List<string>();
            receivedChunks[clientId] = chunks;
        }

        // A gap or repeat drops the partial list, and the data must start again from index 0.
        // Example: with 2 chunks held, index 3 removes them, while index 0 would have started a
        // fresh list above.
        if (chunkIndex != chunks.Count)
        {
            receivedChunks.Remove(clientId);
            return;
        }

        chunks.Add(chunk);

        if (chunks.Count == totalChunks) // All chunks received
        {
            // Reconstruct the JSON data
            string fullJson = string.Join("", receivedChunks[clientId]);

            // Convert back to CC_CharacterData
            CC_CharacterData characterData = JsonUtility.FromJson<CC_CharacterData>(fullJson);

            // Store it on the server
            networkCharacterData[clientId] = characterData;
            Debug.Log($"Server: Stored Character Data for Client {clientId}");

            // Broadcast the full JSON to all clients
            SyncCharacterDataClientRpc(fullJson, clientId);

            // Clean up memory by removing processed chunks
            receivedChunks.Remove(clientId);
        }
    }

    /// <summary>
    /// Runs on every client, including a host. Each copy of this object parses the JSON and applies
    /// it to its character only when the id matches its owner.
    /// </summary>
    [ClientRpc]
    private void SyncCharacterDataClientRpc(string jsonData, ulong clientId)
    {
        if (NetworkManager == null || !NetworkManager.IsListening)
            return;

        CC_CharacterData characterData = JsonUtility.FromJson<CC_CharacterData>(jsonData);

        // Apply character data if it's the owner's data
        if (OwnerClientId == clientId) // Only apply to the correct character
        {
            characterCustomization.StoredCharacterData = characterData;
            characterCustomization.ApplyCharacterVars(characterData);

            Debug.Log($"Client {OwnerClientId} applied its own character data.");
        }
        else
        {
            // Apply to other spawned characters (if needed)
            ApplyCharacterDataToOtherClient(clientId, characterData);
        }
    }

    private void ApplyCharacterDataToOtherClient(ulong clientId, CC_CharacterData data)
    {
        Debug.Log($"Applying character data for Client {clientId} on Client {OwnerClientId}");

        
    }

    /// <summary>
    /// RequireOwnership is off, so any client can ask; the sender id from the params picks who gets
    /// the reply.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void RequestCharacterDataServerRpc(ServerRpcParams serverRpcParams = default)
    {
        if (NetworkManager == null || !NetworkManager.IsListening)
            return;

        ulong requestingClientId = serverRpcParams.Receive.SenderClientId; // Get the requesting client ID
        Debug.Log($"Server received character data request from Client {requestingClientId}");

        // Loop through stored character data and send each entry individually
        foreach (var entry in networkCharacterData)
        {
            ulong ownerClientId = entry.Key;
            string jsonData = JsonUtility.ToJson(entry.Value);

            // Serialize and send in chunks
            SendCharacterDataToClientInChunks(jsonData, requestingClientId, ownerClientId);
        }
    }

    private void SendCharacterDataToClientInChunks(string jsonData, ulong targetClientId, ulong dataOwnerClientId)
    {
        int totalChunks = Mathf.CeilToInt((float)jsonData.Length / chunkSize);

        for (int i = 0; i < totalChunks; i++)
        {
            int start = i * chunkSize;
            int length = Mathf.Min(chunkSize, jsonData.Length - start);
            string chunk = jsonData.Substring(start, length);

            // TargetClientIds limits each chunk to the requester, and the data owner id travels
            // along so the receiver can key its buffer by it.
            SendCharacterDataChunkClientRpc(chunk, i, totalChunks, dataOwnerClientId, new ClientRpcParams
            {
                Send = new ClientRpcSendParams
                {
                    TargetClientIds = new[] { targetClientId } // Send only to the requesting client
                }
            });
        }
    }

    [ClientRpc]
    private void SendCharacterDataChunkClientRpc(string chunk, int chunkIndex, int totalChunks, ulong dataOwnerClientId, ClientRpcParams clientRpcParams = default)
    {
        if (NetworkManager == null || !NetworkManager.IsListening)
            return;

        if (totalChunks <= 0 || chunkIndex < 0 || chunkIndex >= totalChunks)
            return;

        // Same in-order rules as the server side, but keyed by the data owner, so entries for
        // different owners sent through this object build separate lists.
        if (chunkIndex == 0 || !receivedChunks.TryGetValue(dataOwnerClientId, out List<string> chunks))
        {
            chunks = new List<string>();
            receivedChunks[dataOwnerClientId] = chunks;
        }

        if (chunkIndex != chunks.Count)
        {
            receivedChunks.Remove(dataOwnerClientId);
            return;
        }

        chunks.Add(chunk);

        if (chunks.Count == totalChunks) // All chunks received
        {
            string fullJson = string.Join("", receivedChunks[dataOwnerClientId]);

            CC_CharacterData characterData = JsonUtility.FromJson<CC_CharacterData>(fullJson);

            // Only the entry whose owner matches this object's owner is applied to this character.
            if (OwnerClientId == dataOwnerClientId)
            {
                // Apply data for this client's own character
                characterCustomization.StoredCharacterData = characterData;
                characterCustomization.ApplyCharacterVars(characterData);
                Debug.Log($"Client {OwnerClientId} applied its own character data.");
            }
            else
            {
                // Apply to spawned characters
                ApplyCharacterDataToOtherClient(dataOwnerClientId, characterData);
            }

            receivedChunks.Remove(dataOwnerClientId);
        }
    }
}
