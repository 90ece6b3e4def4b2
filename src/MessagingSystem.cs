/*
 * Polls the server for main-list messages and shows them in the messages UI. Update sends the
 * first request at once and then one every _updateInterval seconds, and _inProgress blocks
 * overlapping requests. The first successful reply, even an empty one, sets _messagesShown and
 * stops polling for good. A failed reply only clears _inProgress, so the next interval retries.
 */
using System.Collections.Generic;
using UnityEngine;

public class MessagingSystem : MonoBehaviour
{
    private PBEMServerMessages _serverMessages;

    [SerializeField]
    private float _updateInterval;
    [SerializeField]
    private MessagesUI _messagesUI;

    private bool _firstTime;
    private bool _messagesShown;

    private float _timer;

    private bool _inProgress;

    private void Awake()
    {
        _serverMessages = new PBEMServerMessages();
    }

    private void Update()
    {
        if (_inProgress)
            return;

        if (_messagesShown)
            return;

        // Despite its name, this becomes true after the first request, so the first fetch does not
        // wait a full interval.
        if (!_firstTime)
        {
            _firstTime = true;
            MessagesListMain();
            return;
        }

        _timer = _timer + Time.deltaTime;

        if (_timer < _updateInterval)
            return;

        _timer = 0;

        MessagesListMain();
    }

    private void MessagesListMain()
    {
        _inProgress = true;
        _serverMessages.MessagesListMain(string.Empty, PostMessagesListMain);
    }

    private void PostMessagesListMain(int errorCode, List<PBEMMessage> messages)
    {
        if (errorCode == 0)
        {
            // The panel is activated only when messages arrived.
            if (messages.Count > 0)
                _messagesUI.gameObject.SetActive(true);

            foreach(PBEMMessage message in messages)
            {
                _messagesUI.AddMessage(message.subject, message.text);
            }

            _messagesShown = true;
        }

        _inProgress = false;
    }
}

/// <summary>
/// Of these fields, only subject and text are read here.
/// </summary>
public class PBEMMessage
{
    public int messageID;
    public string playerFrom;
    public string playerTo;
    public string issueDate;
    public string subject;
    public string text;
}
