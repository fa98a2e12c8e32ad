/*
 * Queues URL downloads from any caller and runs at most ten at once. Download adds a task to the
 * shared queue. Each frame, Update starts coroutines while slots remain, and each coroutine passes
 * the finished request to its callback and then frees its slot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class FacebookBehaviourHelper : BRIBEVEL.AutoCreateManager<FacebookBehaviourHelper>
{
    private static readonly int MaxConnections = 10;

    private int _numConnections;

    private struct DownloadTask
    {
        public string Url;

        public Action<WWW> Result;
    }

    private Queue<DownloadTask> _downloads = new Queue<DownloadTask>();

    public static void Download(string url, Action<WWW> result)
    {
        Instance.DownloadInternal(url, result);
    }

    private void DownloadInternal(string url, Action<WWW> result)
    {
        var t = new DownloadTask();
        t.Url = url;
        t.Result = result;

        _downloads.Enqueue(t);
    }

    void Update()
    {
        while (_downloads.Count > 0 && _numConnections < MaxConnections)
        {
            _numConnections++;
            StartCoroutine(DoDownload(_downloads.Dequeue()));
        }
    }

    IEnumerator DoDownload(DownloadTask task)
    {
        using (WWW www = new WWW(task.Url))
        {
            yield return www;

            // The request is disposed when the using block ends, so callbacks must read what they
            // need from it before they return.
            task.Result(www);
        }
        _numConnections--;
    }
}
