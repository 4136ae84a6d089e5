import { useEffect, useState } from 'react';

export default function ErrorPage() {
  const [message, setMessage] = useState(null);

  useEffect(() => {
    const errorId = new URLSearchParams(window.location.search).get('errorId') || '';
    fetch('/api/authenticate/error?errorId=' + encodeURIComponent(errorId))
      .then((response) => response.text())
      .then((text) => setMessage(text ? JSON.parse(text) : {}))
      .catch(() => setMessage({}));
  }, []);

  if (!message) {
    return <p>Loading...</p>;
  }
  return (
    <div>
      <h1>Error</h1>
      <p>{message.error || 'An error occurred'}</p>
      {message.errorDescription && <p>{message.errorDescription}</p>}
      {message.requestId && <p>Request id: {message.requestId}</p>}
    </div>
  );
}
