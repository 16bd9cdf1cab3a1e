/*
 * Carries the created background job's id and the storage file URL.
 */
using MediatR;
using System;

namespace Campaign.Management.Tracks.DeleteAndReenqueueByGcsFile.Job;

public record Command(Guid JobId, string FileUrl) : IRequest;
